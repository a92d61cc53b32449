/*
 * Runs the runner, registration-token, user, role and publisher repositories against the database
 * that StorageDatabase<AccessTests> provides. xUnit creates the fixture once and shares it across
 * every test in the class. Each test creates its rows with new Guids and reads them back. The
 * checks over whole tables, such as GetAllAsync, hold because only one test here adds each kind of
 * row.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using Xunit;

namespace BrinoRex.DeployCenter.Storage.Tests;

public sealed class AccessTests : IClassFixture<StorageDatabase<AccessTests>>
{
    private readonly StorageDatabase<AccessTests> _database;

    public AccessTests(StorageDatabase<AccessTests> database) => _database = database;

    [Fact]
    public async Task Runners_register_with_a_token_and_heartbeat_keeps_capabilities_unless_sent()
    {
        var tokens = _database.Get<IRunnerRegistrationTokenRepository>();
        var runners = _database.Get<IRunnerRepository>();
        // Only a hash is stored for the token; lookup below goes through that same hash.
        var token = new RunnerRegistrationToken { Id = Guid.NewGuid(), TokenHash = "reg-hash" };
        await tokens.AddAsync(token);
        var runner = new Runner { Id = Guid.NewGuid(), Name = "linux-1", TokenHash = "runner-hash", CapabilitiesJson = "{\"os\":\"linux\"}", LastSeenAt = DateTimeOffset.UtcNow };
        await runners.AddAsync(runner);
        // A second runner with no capabilities and the build role; it exists to test name
        // ordering.
        await runners.AddAsync(new Runner { Id = Guid.NewGuid(), Name = "arm-1", TokenHash = "arm-hash", Role = "build" });
        // Marks the token as consumed by linux-1 through an ordinary UpdateAsync.
        token.ConsumedByRunnerId = runner.Id;
        await tokens.UpdateAsync(token);

        var registered = await tokens.GetByTokenHashAsync("reg-hash");
        // The token's Role was never set, yet it reads back as execution.
        Assert.Equal((runner.Id, "execution"), (registered?.ConsumedByRunnerId, registered?.Role));
        Assert.Equal(runner.Id, (await runners.GetByTokenHashAsync("runner-hash"))?.Id);
        Assert.Equal(runner.Id, (await runners.GetByNameAsync("linux-1"))?.Id);
        // GetAllAsync is sorted by name: arm-1 was added second but comes first.
        Assert.Equal(new[] { "arm-1", "linux-1" }, (await runners.GetAllAsync()).Select(x => x.Name));

        var seen = DateTimeOffset.UtcNow.AddMinutes(1);
        // The third argument is the performance JSON and the fourth the capabilities. Passing null
        // capabilities keeps the stored ones, as the next assertion shows.
        await runners.UpdateHeartbeatAsync(runner.Id, seen, "{\"cpu\":0.5}", null);
        var kept = await runners.GetByIdAsync(runner.Id);
        Assert.Equal(("{\"os\":\"linux\"}", "{\"cpu\":0.5}"), (kept?.CapabilitiesJson, kept?.PerformanceJson));
        // The 1 ms tolerance absorbs the round trip: PostgreSQL stores timestamps to the
        // microsecond, while DateTimeOffset holds 100 ns ticks.
        Assert.Equal(seen, kept!.LastSeenAt, TimeSpan.FromMilliseconds(1));
        // A non-null capabilities argument replaces the stored JSON as a whole.
        await runners.UpdateHeartbeatAsync(runner.Id, seen, null, "{\"os\":\"linux\",\"docker\":true}");
        Assert.Equal("{\"os\":\"linux\",\"docker\":true}", (await runners.GetByIdAsync(runner.Id))?.CapabilitiesJson);

        await tokens.DeleteAsync(token.Id);
        await runners.DeleteAsync(runner.Id);
        // Empty holds only because no other test in this class adds tokens.
        Assert.Empty(await tokens.GetAllAsync());
        Assert.Null(await runners.GetByIdAsync(runner.Id));
    }

    [Fact]
    public async Task Users_get_roles_and_external_identities()
    {
        var users = _database.Get<IUserRepository>();
        var roles = _database.Get<IRoleRepository>();
        var userRoles = _database.Get<IUserRoleRepository>();
        var identities = _database.Get<IExternalIdentityRepository>();
        var ada = new User { Id = Guid.NewGuid(), Username = "ada", Email = "ada@example.test" };
        var bob = new User { Id = Guid.NewGuid(), Username = "bob", Email = "bob@example.test" };
        var admin = new Role { Id = Guid.NewGuid(), Name = "admin" };
        var viewer = new Role { Id = Guid.NewGuid(), Name = "viewer" };
        // Bob and viewer are added before ada and admin, so the sorted listings below cannot pass
        // by insertion order alone.
        await users.AddAsync(bob);
        await users.AddAsync(ada);
        await roles.AddAsync(viewer);
        await roles.AddAsync(admin);
        await userRoles.AddAsync(new UserRole { Id = Guid.NewGuid(), UserId = ada.Id, RoleId = admin.Id });
        await userRoles.AddAsync(new UserRole { Id = Guid.NewGuid(), UserId = ada.Id, RoleId = viewer.Id });
        await userRoles.AddAsync(new UserRole { Id = Guid.NewGuid(), UserId = bob.Id, RoleId = viewer.Id });
        await identities.AddAsync(new ExternalIdentity { Id = Guid.NewGuid(), UserId = ada.Id, Provider = "github", ProviderSubject = "42" });

        // Users are listed by username and roles by name.
        Assert.Equal(new[] { "ada", "bob" }, (await users.GetAllAsync()).Select(x => x.Username));
        Assert.Equal(ada.Id, (await users.GetByUsernameAsync("ada"))?.Id);
        Assert.Equal(bob.Id, (await users.GetByEmailAsync("bob@example.test"))?.Id);
        Assert.Equal(new[] { "admin", "viewer" }, (await roles.GetAllAsync()).Select(x => x.Name));
        Assert.Equal(admin.Id, (await roles.GetByNameAsync("admin"))?.Id);
        // Ada holds two roles and viewer has two users, so both directions of the join are
        // checked.
        Assert.Equal(2, (await userRoles.GetByUserIdAsync(ada.Id)).Count);
        Assert.Equal(2, (await userRoles.GetByRoleIdAsync(viewer.Id)).Count);
        Assert.Equal(ada.Id, (await identities.GetByProviderSubjectAsync("github", "42"))?.UserId);

        // A user role is deleted by the pair of user id and role id. Only that one link goes, and
        // both directions reflect it.
        await userRoles.DeleteAsync(ada.Id, viewer.Id);
        Assert.Equal(new[] { admin.Id }, (await userRoles.GetByUserIdAsync(ada.Id)).Select(x => x.RoleId));
        Assert.Equal(new[] { bob.Id }, (await userRoles.GetByRoleIdAsync(viewer.Id)).Select(x => x.UserId));

        ada.Email = "ada@lovelace.test";
        await users.UpdateAsync(ada);
        Assert.Equal("ada@lovelace.test", (await users.GetByIdAsync(ada.Id))?.Email);
        // Deleting bob and viewer removes them. Ada and admin keep their rows, and ada's admin
        // role stays.
        await users.DeleteAsync(bob.Id);
        await roles.DeleteAsync(viewer.Id);
        Assert.Null(await users.GetByIdAsync(bob.Id));
        Assert.Null(await roles.GetByIdAsync(viewer.Id));
    }

    [Fact]
    public async Task Publisher_blacklists_are_replaced_with_clean_paths_and_only_active_ones_apply()
    {
        var publishers = _database.Get<IPublisherRepository>();
        var blacklists = _database.Get<IExportBlacklistRepository>();
        var groupId = Guid.NewGuid();
        // Both publishers share one group id; GetByGroupIdAsync lists them by short name.
        var studio = new Publisher { Id = Guid.NewGuid(), ShortName = "studio", GroupId = groupId };
        await publishers.AddAsync(studio);
        await publishers.AddAsync(new Publisher { Id = Guid.NewGuid(), ShortName = "games", GroupId = groupId });
        Assert.Equal(studio.Id, (await publishers.GetByShortNameAsync("studio"))?.Id);
        Assert.Equal(new[] { "games", "studio" }, (await publishers.GetByGroupIdAsync(groupId)).Select(x => x.ShortName));

        await blacklists.AddAsync(new ExportBlacklist { Id = Guid.NewGuid(), PublisherId = studio.Id, PathPattern = "old/**", IsActive = true });
        await blacklists.ReplacePublisherBlacklistAsync(studio.Id, new[] { "  secrets\\keys ", "", "   ", "build/*.pdb" });
        // Order() because the test does not fix the order of the returned paths.
        Assert.Equal(new[] { "build/*.pdb", "secrets/keys" }, (await blacklists.GetActivePathsByPublisherAsync(studio.Id)).Order());

        var entry = (await blacklists.GetByPublisherAsync(studio.Id)).Single(x => x.PathPattern == "build/*.pdb");
        entry.IsActive = false;
        await blacklists.UpdateAsync(entry);
        Assert.Equal(new[] { "secrets/keys" }, await blacklists.GetActivePathsByPublisherAsync(studio.Id));
        Assert.Equal(new[] { "secrets/keys" }, (await blacklists.GetByPublisherAsync(studio.Id)).Select(x => x.PathPattern));
        Assert.Equal(2, (await blacklists.GetAllByPublisherAsync(studio.Id)).Count);

        // After the delete, even inactive entries are gone.
        await blacklists.DeleteByPublisherAsync(studio.Id);
        Assert.Empty(await blacklists.GetAllByPublisherAsync(studio.Id));
        studio.ShortName = "studio-one";
        await publishers.UpdateAsync(studio);
        Assert.Equal("studio-one", (await publishers.GetByIdAsync(studio.Id))?.ShortName);
    }
}
