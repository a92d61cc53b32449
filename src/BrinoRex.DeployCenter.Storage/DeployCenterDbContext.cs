/*
 * Builds the Entity Framework Core model for the deploy-center database, placing every table in
 * one default schema. Each entity type gets a DbSet property and a configuration block in
 * OnModelCreating that sets its table name, primary key and indexes. Navigation properties are
 * ignored throughout, so entities are linked only by their id columns and related rows are loaded
 * by separate queries. Two list-valued properties are stored as JSON text through converter and
 * comparer pairs built at the top of OnModelCreating.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using BrinoRex.DeployCenter.Domain;
using System.Text.Json;

namespace BrinoRex.DeployCenter.Storage;

/// <summary>
/// DbContext för deploy-center-databasens schema <c>deploy_center</c>.
/// Använder Npgsql-providern.
/// </summary>
public sealed class DeployCenterDbContext : DbContext
{
    /// <summary>
    /// Passed to HasDefaultSchema in OnModelCreating, so every table mapped below lands in this
    /// schema unless its own configuration names another.
    /// </summary>
    public const string Schema = "deploy_center";

    /// <summary>
    /// The provider and connection come entirely from the injected options; nothing here chooses
    /// them.
    /// </summary>
    public DeployCenterDbContext(DbContextOptions<DeployCenterDbContext> options)
        : base(options) { }

    // Projekt & konfiguration
    public DbSet<Project> Projects => Set<Project>();
    /// <summary>
    /// Each set is expression-bodied over Set&lt;T&gt;(), so no set is held in a field and every
    /// access returns the context's own set for that entity.
    /// </summary>
    public DbSet<ProjectEnvironment> ProjectEnvironments => Set<ProjectEnvironment>();
    public DbSet<Pipeline> Pipelines => Set<Pipeline>();
    public DbSet<PipelineStep> PipelineSteps => Set<PipelineStep>();
    public DbSet<StepTemplate> StepTemplates => Set<StepTemplate>();
    public DbSet<StepTemplateVersion> StepTemplateVersions => Set<StepTemplateVersion>();

    // Exekveringar
    public DbSet<DeploymentExecution> DeploymentExecutions => Set<DeploymentExecution>();
    public DbSet<DeploymentStepExecution> DeploymentStepExecutions => Set<DeploymentStepExecution>();

    // Servicemonitorer / hälsa
    public DbSet<ServiceMonitor> ServiceMonitors => Set<ServiceMonitor>();

    // Autentisering & auktorisering
    public DbSet<User> Users => Set<User>();
    public DbSet<ExternalIdentity> ExternalIdentities => Set<ExternalIdentity>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<UserRole> UserRoles => Set<UserRole>();

    // Publicister & exportspärrar
    public DbSet<Publisher> Publishers => Set<Publisher>();
    public DbSet<ExportBlacklist> ExportBlacklists => Set<ExportBlacklist>();

    // Butiksintegrering
    public DbSet<StoreAccount> StoreAccounts => Set<StoreAccount>();
    public DbSet<StoreAccountCredentials> StoreAccountCredentials => Set<StoreAccountCredentials>();
    public DbSet<StoreApp> StoreApps => Set<StoreApp>();
    public DbSet<StoreRelease> StoreReleases => Set<StoreRelease>();
    public DbSet<StoreJob> StoreJobs => Set<StoreJob>();

    // Miljö-secrets
    public DbSet<EnvironmentSecret> EnvironmentSecrets => Set<EnvironmentSecret>();

    // Triggers
    public DbSet<PipelineTrigger> PipelineTriggers => Set<PipelineTrigger>();

    // Notifikationskanaler
    public DbSet<NotificationChannel> NotificationChannels => Set<NotificationChannel>();

    // Jobs
    public DbSet<PipelineJob> PipelineJobs => Set<PipelineJob>();
    public DbSet<DeploymentJobExecution> DeploymentJobExecutions => Set<DeploymentJobExecution>();

    // Runner
    public DbSet<Runner> Runners => Set<Runner>();
    public DbSet<RunnerRegistrationToken> RunnerRegistrationTokens => Set<RunnerRegistrationToken>();

    // Releasetillstånd per pipeline
    public DbSet<DeploymentReleaseState> DeploymentReleaseStates => Set<DeploymentReleaseState>();

    // Tenant runner provisioning topology intents
    public DbSet<RunnerProvisioningTopologyIntent> RunnerProvisioningTopologyIntents => Set<RunnerProvisioningTopologyIntent>();

    /// <summary>
    /// Entity Framework Core calls this when it builds the model, which by default is cached per
    /// context type, so these settings apply to every instance.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Table names below carry no schema, so they all resolve to the schema in the constant.
        modelBuilder.HasDefaultSchema(Schema);

        // List<Guid> mappas som JSON-kolumn i Postgres.
        var guidListConverter = new ValueConverter<List<Guid>, string>(
            ids => JsonSerializer.Serialize(ids, (JsonSerializerOptions?)null),
            json => string.IsNullOrEmpty(json)
                ? new List<Guid>()
                : JsonSerializer.Deserialize<List<Guid>>(json, (JsonSerializerOptions?)null) ?? new List<Guid>());

        // Without this comparer, change tracking would compare lists by reference and miss
        // in-place edits such as Add. The snapshot is a copy via ToList, so later edits show up as
        // differences. Order matters: [a, b] and [b, a] are unequal. A null list counts as equal
        // to an empty one, and both hash to 0.
        var guidListComparer = new ValueComparer<List<Guid>>(
            (a, b) => (a ?? new List<Guid>()).SequenceEqual(b ?? new List<Guid>()),
            v => v == null ? 0 : v.Aggregate(0, (h, g) => HashCode.Combine(h, g.GetHashCode())),
            v => v.ToList());

        // List<StoreTestChannelOption> mappas som JSON-kolumn för de
        // testkanaler som upptäckts i butiken.
        var storeChannelListConverter = new ValueConverter<List<StoreTestChannelOption>, string>(
            channels => JsonSerializer.Serialize(channels, (JsonSerializerOptions?)null),
            json => string.IsNullOrEmpty(json)
                ? new List<StoreTestChannelOption>()
                : JsonSerializer.Deserialize<List<StoreTestChannelOption>>(json, (JsonSerializerOptions?)null)
                  ?? new List<StoreTestChannelOption>());

        // Equality and hashing use the element type's own Equals and GetHashCode. The ToList
        // snapshot copies the list but not the elements it holds.
        var storeChannelListComparer = new ValueComparer<List<StoreTestChannelOption>>(
            (a, b) => (a ?? new List<StoreTestChannelOption>()).SequenceEqual(b ?? new List<StoreTestChannelOption>()),
            v => v == null ? 0 : v.Aggregate(0, (hash, channel) => HashCode.Combine(hash, channel)),
            v => v.ToList());

        // Ignoring Environments and Pipelines means loading a project never fills them. The index
        // on Key does not enforce uniqueness.
        modelBuilder.Entity<Project>(entity =>
        {
            entity.ToTable("projects");
            entity.HasKey(p => p.Id);
            entity.HasIndex(p => p.Key);
            entity.Ignore(p => p.Environments);
            entity.Ignore(p => p.Pipelines);
        });

        // Speeds lookups of an environment by project and key, but does not stop duplicate pairs.
        modelBuilder.Entity<ProjectEnvironment>(entity =>
        {
            entity.ToTable("project_environments");
            entity.HasKey(e => e.Id);
            entity.HasIndex(e => new { e.ProjectId, e.EnvironmentKey });
            entity.Ignore(e => e.Project);
        });

        // The navigations to project, target environment and steps are ignored; steps must be
        // queried through PipelineSteps by PipelineId.
        modelBuilder.Entity<Pipeline>(entity =>
        {
            entity.ToTable("pipelines");
            entity.HasKey(p => p.Id);
            entity.HasIndex(p => p.ProjectId);
            entity.HasIndex(p => p.Key);
            entity.Ignore(p => p.Project);
            entity.Ignore(p => p.TargetEnvironment);
            entity.Ignore(p => p.Steps);
        });

        modelBuilder.Entity<PipelineStep>(entity =>
        {
            entity.ToTable("pipeline_steps");
            entity.HasKey(s => s.Id);
            // Serves ordered reads of a pipeline's steps. Since it is not unique, two steps may
            // share an Order value.
            entity.HasIndex(s => new { s.PipelineId, s.Order });
            entity.Ignore(s => s.Pipeline);
        });

        modelBuilder.Entity<StepTemplate>(entity =>
        {
            entity.ToTable("step_templates");
            entity.HasKey(t => t.Id);
            entity.HasIndex(t => t.Key);
        });

        modelBuilder.Entity<StepTemplateVersion>(entity =>
        {
            entity.ToTable("step_template_versions");
            entity.HasKey(v => v.Id);
            // A second row with the same TemplateId and Version fails when SaveChanges runs.
            entity.HasIndex(v => new { v.TemplateId, v.Version }).IsUnique();
        });

        modelBuilder.Entity<DeploymentExecution>(entity =>
        {
            entity.ToTable("deployment_executions");
            entity.HasKey(e => e.Id);
            entity.HasIndex(e => new { e.PipelineId, e.CreatedAt });
            entity.HasIndex(e => e.Status);
            entity.HasIndex(e => e.RootExecutionId);
            entity.HasIndex(e => e.CreatedAt);
            // Allows at most one execution per pipeline for a given idempotency key. Rows whose
            // key is null are excluded by the filter, so any number of them may exist. The filter
            // is raw SQL and must match the real column name.
            entity.HasIndex(e => new { e.PipelineId, e.TriggerIdempotencyKey })
                .IsUnique()
                .HasFilter("trigger_idempotency_key IS NOT NULL");
            entity.Ignore(e => e.Pipeline);
            entity.Ignore(e => e.StepExecutions);
        });

        // Rows point to their execution through DeploymentExecutionId; the navigations to
        // execution and pipeline step are not mapped.
        modelBuilder.Entity<DeploymentStepExecution>(entity =>
        {
            entity.ToTable("deployment_step_executions");
            entity.HasKey(s => s.Id);
            entity.HasIndex(s => s.DeploymentExecutionId);
            entity.HasIndex(s => s.Status);
            entity.Ignore(s => s.DeploymentExecution);
            entity.Ignore(s => s.PipelineStep);
        });

        modelBuilder.Entity<ServiceMonitor>(entity =>
        {
            entity.ToTable("service_monitors");
            entity.HasKey(m => m.Id);
            entity.HasIndex(m => m.IsEnabled);
        });

        modelBuilder.Entity<User>(entity =>
        {
            entity.ToTable("users");
            entity.HasKey(u => u.Id);
            // Neither the username index nor the email index is unique.
            entity.HasIndex(u => u.Username);
            entity.HasIndex(u => u.Email);
            entity.Ignore(u => u.UserRoles);
        });

        modelBuilder.Entity<ExternalIdentity>(entity =>
        {
            entity.ToTable("external_identities");
            entity.HasKey(i => i.Id);
            // Supports lookup by provider and subject without making the pair unique.
            entity.HasIndex(i => new { i.Provider, i.ProviderSubject });
            entity.HasIndex(i => i.UserId);
        });

        modelBuilder.Entity<Role>(entity =>
        {
            entity.ToTable("roles");
            entity.HasKey(r => r.Id);
            entity.HasIndex(r => r.Name);
            entity.Ignore(r => r.UserRoles);
        });

        modelBuilder.Entity<UserRole>(entity =>
        {
            entity.ToTable("user_roles");
            entity.HasKey(ur => ur.Id);
            // The key is a surrogate Id, and this unique index is what keeps a role from being
            // given to the same user twice.
            entity.HasIndex(ur => new { ur.UserId, ur.RoleId }).IsUnique();
            entity.HasIndex(ur => ur.RoleId);
            entity.Ignore(ur => ur.User);
            entity.Ignore(ur => ur.Role);
        });

        modelBuilder.Entity<Publisher>(entity =>
        {
            entity.ToTable("publishers");
            entity.HasKey(p => p.Id);
            entity.HasIndex(p => p.ShortName);
            entity.HasIndex(p => p.GroupId);
        });

        modelBuilder.Entity<ExportBlacklist>(entity =>
        {
            entity.ToTable("export_blacklists");
            entity.HasKey(b => b.Id);
            entity.HasIndex(b => b.PublisherId);
        });

        modelBuilder.Entity<StoreAccount>(entity =>
        {
            entity.ToTable("store_accounts");
            entity.HasKey(a => a.Id);
            // The list is written as a JSON array of GUIDs in a text column. An empty or null
            // column reads back as an empty list, and so does the JSON literal null. The comparer
            // is attached to the property metadata so edits to the list are tracked.
            entity.Property(a => a.AllowedProjectIds)
                .HasConversion(guidListConverter)
                .Metadata.SetValueComparer(guidListComparer);
        });

        modelBuilder.Entity<StoreAccountCredentials>(entity =>
        {
            entity.ToTable("store_account_credentials");
            entity.HasKey(c => c.Id);
            // The unique index allows at most one credentials row per store account.
            entity.HasIndex(c => c.StoreAccountId).IsUnique();
        });

        modelBuilder.Entity<StoreApp>(entity =>
        {
            entity.ToTable("store_apps");
            entity.HasKey(a => a.Id);
            entity.HasIndex(a => a.StoreAccountId);
            entity.HasIndex(a => a.ExternalAppId);

            // Upptäckta testkanaler lagras som JSON.
            entity.Property(a => a.DiscoveredTestChannels)
                .HasColumnName("discovered_test_channels_json")
                .HasConversion(storeChannelListConverter)
                .Metadata.SetValueComparer(storeChannelListComparer);
        });

        modelBuilder.Entity<StoreRelease>(entity =>
        {
            entity.ToTable("store_releases");
            entity.HasKey(r => r.Id);
            entity.HasIndex(r => r.StoreAppId);
            entity.HasIndex(r => r.ExternalReleaseId);
        });

        modelBuilder.Entity<StoreJob>(entity =>
        {
            entity.ToTable("store_jobs");
            entity.HasKey(j => j.Id);
            // Supports finding jobs by status in order of their next run time.
            entity.HasIndex(j => new { j.Status, j.NextRunAt });
            entity.HasIndex(j => new { j.StoreAccountId, j.CreatedAt });
        });

        modelBuilder.Entity<EnvironmentSecret>(entity =>
        {
            entity.ToTable("environment_secrets");
            entity.HasKey(s => s.Id);
            // A secret name can occur only once within the same environment.
            entity.HasIndex(s => new { s.ProjectEnvironmentId, s.Name })
                .IsUnique();
        });

        modelBuilder.Entity<PipelineTrigger>(entity =>
        {
            entity.ToTable("pipeline_triggers");
            entity.HasKey(t => t.Id);
            entity.HasIndex(t => t.PipelineId);
            // Tokens must be unique where present; the filter leaves rows without a token
            // unconstrained.
            entity.HasIndex(t => t.Token).IsUnique().HasFilter("token IS NOT NULL");
            // Matches queries that select enabled triggers of a kind by their next due time.
            entity.HasIndex(t => new { t.Kind, t.IsEnabled, t.NextDueAt });
        });

        modelBuilder.Entity<NotificationChannel>(entity =>
        {
            entity.ToTable("notification_channels");
            entity.HasKey(c => c.Id);
            entity.HasIndex(c => c.Name);
            entity.HasIndex(c => c.IsEnabled);
            entity.HasIndex(c => new { c.ProjectId, c.IsEnabled });
            // Names are unique per project only for rows with a project; rows with a null
            // ProjectId fall outside the filter and may share a name.
            entity.HasIndex(c => new { c.ProjectId, c.Name })
                .IsUnique()
                .HasFilter("project_id IS NOT NULL");
        });

        modelBuilder.Entity<PipelineJob>(entity =>
        {
            entity.ToTable("pipeline_jobs");
            entity.HasKey(j => j.Id);
            entity.HasIndex(j => new { j.PipelineId, j.Order });
            // A job key is unique within its pipeline, while Order is indexed without uniqueness.
            entity.HasIndex(j => new { j.PipelineId, j.Key }).IsUnique();
            entity.Ignore(j => j.Pipeline);
        });

        modelBuilder.Entity<DeploymentJobExecution>(entity =>
        {
            entity.ToTable("deployment_job_executions");
            entity.HasKey(j => j.Id);
            entity.HasIndex(j => j.DeploymentExecutionId);
            // Only one job execution per job key within a deployment execution.
            entity.HasIndex(j => new { j.DeploymentExecutionId, j.JobKey }).IsUnique();
            // Supports selecting jobs by status and lease expiry.
            entity.HasIndex(j => new { j.Status, j.LeaseUntil });
            entity.HasIndex(j => j.RunnerId);
            entity.Ignore(j => j.DeploymentExecution);
            // Entity Framework adds the original Version to the WHERE clause of updates and
            // deletes. If another writer changed the row, no row matches and SaveChanges throws a
            // concurrency exception. The value is not increased automatically, so code that
            // updates a row must change it. New rows get 0 from the database default.
            entity.Property(j => j.Version)
                .IsConcurrencyToken()
                .HasDefaultValue(0);
        });

        modelBuilder.Entity<Runner>(entity =>
        {
            entity.ToTable("runners");
            entity.HasKey(r => r.Id);
            // When Role is left null on insert, the column is omitted and the database fills in
            // "execution".
            entity.Property(r => r.Role).HasDefaultValue("execution");
            // Runner names are unique, while the token-hash index only speeds lookups.
            entity.HasIndex(r => r.Name).IsUnique();
            entity.HasIndex(r => r.TokenHash);
        });

        modelBuilder.Entity<RunnerRegistrationToken>(entity =>
        {
            entity.ToTable("runner_registration_tokens");
            entity.HasKey(t => t.Id);
            // Same database default as the runner role applies when a new token's Role is null.
            entity.Property(t => t.Role).HasDefaultValue("execution");
            entity.HasIndex(t => t.TokenHash);
            entity.HasIndex(t => t.ConsumedByRunnerId);
        });

        modelBuilder.Entity<DeploymentReleaseState>(entity =>
        {
            entity.ToTable("deployment_release_states");
            entity.HasKey(s => s.Id);
            // At most one release-state row exists per pipeline.
            entity.HasIndex(s => s.PipelineId).IsUnique();
        });

        modelBuilder.Entity<RunnerProvisioningTopologyIntent>(entity =>
        {
            entity.ToTable("runner_provisioning_topology_intents");
            entity.HasKey(intent => intent.Id);
            // Indexed by creation time only; the key is the sole constraint on these rows.
            entity.HasIndex(intent => intent.CreatedAt);
        });
    }
}
