/*
 * Checks storage registration and schema set-up. It confirms that every repository interface
 * resolves and that a blank connection string is refused. It checks that the ensure step builds
 * the expected tables and restores a column dropped from store_apps. It also checks that the
 * design-time context factory migrates the database named by the server connection string. The
 * first two tests use the fixture's per-class database, while the factory test connects to the
 * server string's own database instead.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrinoRex.DeployCenter.Storage.Tests;

public sealed class SchemaTests : IClassFixture<StorageDatabase<SchemaTests>>
{
    /// <summary>
    /// These are the tables expected in the deploy_center schema. The schema test appends
    /// runner_provisioning_topology_intents and the migrations table to this list before comparing.
    /// </summary>
    private static readonly string[] MigratedTables =
    {
        "deployment_executions", "deployment_job_executions", "deployment_release_states", "deployment_step_executions",
        "environment_secrets", "export_blacklists", "external_identities", "notification_channels", "pipeline_jobs",
        "pipeline_steps", "pipeline_triggers", "pipelines", "project_environments", "projects", "publishers", "roles",
        "runner_registration_tokens", "runners", "service_monitors", "step_template_versions", "step_templates",
        "store_account_credentials", "store_accounts", "store_apps", "store_jobs", "store_releases", "user_roles", "users",
    };

    private readonly StorageDatabase<SchemaTests> _database;

    public SchemaTests(StorageDatabase<SchemaTests> database) => _database = database;

    [Fact]
    public void Registration_resolves_every_repository_and_refuses_an_empty_connection_string()
    {
        // Scans the assembly holding IProjectRepository for interfaces whose names end in
        // Repository. The count of 27 fails if one is added or removed without updating it.
        var repositories = typeof(IProjectRepository).Assembly.GetTypes()
            .Where(type => type.IsInterface && type.Name.EndsWith("Repository", StringComparison.Ordinal));
        Assert.Equal(27, repositories.Count());
        foreach (var repository in repositories)
            Assert.NotNull(_database.Services.GetRequiredService(repository));
        Assert.NotNull(_database.Get<DeployCenterPersistentTextRedactor>());

        // A whitespace-only connection string throws during registration itself, before any
        // provider is built. ThrowsAny accepts ArgumentException or any subclass.
        Assert.ThrowsAny<ArgumentException>(() =>
            new ServiceCollection().AddBrinoRexDeployCenterStorage(options => options.ConnectionString = " "));
    }

    [Fact]
    public async Task Ensure_creates_the_schema_and_a_second_run_on_it_passes()
    {
        // The second run also upgrades a store_apps table from before the test-channel column.
        await using (var old = await _database.ContextAsync())
            await old.Database.ExecuteSqlRawAsync("ALTER TABLE store_apps DROP COLUMN discovered_test_channels_json");
        // Runs ensure on a schema that already exists. It must neither fail nor leave the dropped
        // column missing, which the StoreApp round trip at the end depends on.
        await _database.Services.EnsureDeployCenterStorageAsync();

        await using var db = await _database.ContextAsync();
        var tables = await db.Database
            .SqlQueryRaw<string>("SELECT table_name AS \"Value\" FROM information_schema.tables WHERE table_schema = 'deploy_center'")
            .ToListAsync();
        // Both sides are sorted, so only the set of names matters, not the order the catalog
        // returns them in.
        Assert.Equal(
            MigratedTables.Append("runner_provisioning_topology_intents").Append("__EFMigrationsHistory").Order(),
            tables.Order());

        // Writing through one context and reading through a fresh one confirms the row reached the
        // database, not just the first context's tracker.
        var intent = new RunnerProvisioningTopologyIntent { Id = Guid.NewGuid(), TopologyJson = "{\"runners\":2}", CreatedAt = 1_700_000_000 };
        db.RunnerProvisioningTopologyIntents.Add(intent);
        await db.SaveChangesAsync();
        await using (var reader = await _database.ContextAsync())
            Assert.Equal("{\"runners\":2}", (await reader.RunnerProvisioningTopologyIntents.SingleAsync(x => x.Id == intent.Id)).TopologyJson);

        var projects = _database.Get<IProjectRepository>();
        var project = new Project { Id = Guid.NewGuid(), Key = "schema" };
        await projects.AddAsync(project);
        Assert.Equal("schema", (await projects.GetByIdAsync(project.Id))?.Key);
        var apps = _database.Get<IStoreAppRepository>();
        // DiscoveredTestChannels is kept in the column dropped above, so reading it back proves
        // ensure restored that column.
        var app = new StoreApp { Id = Guid.NewGuid(), ExternalAppId = "upgraded", DiscoveredTestChannels = { new("beta", "Beta") } };
        await apps.AddAsync(app);
        Assert.Equal(app.DiscoveredTestChannels, (await apps.GetByIdAsync(app.Id))?.DiscoveredTestChannels);
    }

    [Fact]
    public async Task Design_time_factory_uses_the_configured_connection_string()
    {
        // With no arguments, the factory must connect to the database named in the server
        // connection string, not to a per-class one.
        await using var db = new DeployCenterDbContextFactory().CreateDbContext(Array.Empty<string>());
        await db.Database.MigrateAsync();

        // The applied migrations must include the initial PostgreSQL migration by its full id.
        Assert.Contains("20260714041721_InitialPostgreSql", await db.Database.GetAppliedMigrationsAsync());
        Assert.Equal(
            new Npgsql.NpgsqlConnectionStringBuilder(StorageDatabase<SchemaTests>.ServerConnectionString).Database,
            db.Database.GetDbConnection().Database);
        var project = new Project { Id = Guid.NewGuid(), Key = "design-time" };
        db.Projects.Add(project);
        await db.SaveChangesAsync();
        Assert.Equal("design-time", (await db.Projects.AsNoTracking().SingleAsync(x => x.Id == project.Id)).Key);
        // The project is removed again so that the server database keeps no row from this test.
        db.Projects.Remove(project);
        await db.SaveChangesAsync();
    }
}
