/*
 * Tests the store-side repositories. Accounts, credentials, apps and releases go through a full
 * create, read, update and delete round trip, and the store job queue is checked for its dequeue,
 * listing and stale-requeue rules. Both tests share the class's database. The first deletes
 * everything it added, and its accounts listing assertions rely on no other test adding accounts.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using Xunit;

namespace BrinoRex.DeployCenter.Storage.Tests;

public sealed class StoreTests : IClassFixture<StorageDatabase<StoreTests>>
{
    private readonly StorageDatabase<StoreTests> _database;

    public StoreTests(StorageDatabase<StoreTests> database) => _database = database;

    [Fact]
    public async Task Store_accounts_credentials_apps_and_releases_are_stored()
    {
        var accounts = _database.Get<IStoreAccountRepository>();
        var credentials = _database.Get<IStoreAccountCredentialsRepository>();
        var apps = _database.Get<IStoreAppRepository>();
        var releases = _database.Get<IStoreReleaseRepository>();
        var projectIds = new List<Guid> { Guid.NewGuid(), Guid.NewGuid() };
        // AllowedProjectIds is a list. Reading it back must equal it element by element, and later
        // an empty list must come back empty.
        var account = new StoreAccount { Id = Guid.NewGuid(), AllowedProjectIds = projectIds, UpdatedAt = DateTimeOffset.UtcNow };
        await accounts.AddAsync(account);
        await credentials.AddAsync(new StoreAccountCredentials { Id = Guid.NewGuid(), StoreAccountId = account.Id });
        // The channel options are compared after reading, so they must come back equal, not only
        // in count.
        var channels = new List<StoreTestChannelOption> { new("alpha", "Alpha testers"), new("beta", "Beta") };
        var app = new StoreApp { Id = Guid.NewGuid(), StoreAccountId = account.Id, ExternalAppId = "com.brinorex.app", DiscoveredTestChannels = channels };
        await apps.AddAsync(app);
        // The second app shares the account, so GetByStoreAccountAsync must return both.
        await apps.AddAsync(new StoreApp { Id = Guid.NewGuid(), StoreAccountId = account.Id, ExternalAppId = "com.brinorex.other" });
        var release = new StoreRelease { Id = Guid.NewGuid(), StoreAppId = app.Id, ExternalReleaseId = "1.0.0" };
        await releases.AddAsync(release);

        Assert.Equal(projectIds, (await accounts.GetByIdAsync(account.Id))?.AllowedProjectIds);
        Assert.NotNull(await credentials.GetByStoreAccountIdAsync(account.Id));
        // The lookup is scoped by account and external id together.
        Assert.Equal(channels, (await apps.GetByExternalAppIdAsync(account.Id, "com.brinorex.app"))?.DiscoveredTestChannels);
        Assert.Equal(2, (await apps.GetByStoreAccountAsync(account.Id)).Count);
        Assert.Equal(release.Id, (await releases.GetByExternalReleaseIdAsync(app.Id, "1.0.0"))?.Id);

        // Replacing the whole list and updating must store only the new list, with the earlier
        // channels gone.
        app.DiscoveredTestChannels = new List<StoreTestChannelOption> { new("gamma", "Gamma") };
        await apps.UpdateAsync(app);
        Assert.Equal(app.DiscoveredTestChannels, (await apps.GetByIdAsync(app.Id))?.DiscoveredTestChannels);
        account.AllowedProjectIds = new List<Guid>();
        await accounts.UpdateAsync(account);
        Assert.Empty((await accounts.GetAllAsync()).Single().AllowedProjectIds);
        release.ExternalReleaseId = "1.0.1";
        await releases.UpdateAsync(release);
        Assert.Equal("1.0.1", (await releases.GetByStoreAppAsync(app.Id)).Single().ExternalReleaseId);

        // Updating credentials whose id was never added throws InvalidOperationException instead
        // of inserting a row.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            credentials.UpdateAsync(new StoreAccountCredentials { Id = Guid.NewGuid(), StoreAccountId = Guid.NewGuid() }));
        // Credentials are removed by their account id, not by their own id.
        await credentials.DeleteByStoreAccountIdAsync(account.Id);
        await releases.DeleteAsync(release.Id);
        await apps.DeleteAsync(app.Id);
        await accounts.DeleteAsync(account.Id);
        Assert.Null(await credentials.GetByStoreAccountIdAsync(account.Id));
        Assert.Null(await releases.GetByIdAsync(release.Id));
        Assert.Null(await apps.GetByIdAsync(app.Id));
        Assert.Empty(await accounts.GetAllAsync());
    }

    [Fact]
    public async Task Store_jobs_are_dequeued_by_type_when_due_once_and_stale_ones_requeued()
    {
        var jobs = _database.Get<IStoreJobRepository>();
        var accountId = Guid.NewGuid();
        var now = DateTimeOffset.UtcNow;
        // Builds pending jobs for one account. A negative dueInMinutes puts NextRunAt in the past,
        // which makes the job due, and createdMinutesAgo sets its age.
        StoreJob Job(StoreJobType type, int dueInMinutes, int createdMinutesAgo) => new()
        {
            Id = Guid.NewGuid(), StoreAccountId = accountId, Type = type, Status = StoreJobStatus.Pending,
            NextRunAt = now.AddMinutes(dueInMinutes), CreatedAt = now.AddMinutes(-createdMinutesAgo), UpdatedAt = now,
        };
        var keystore = Job(StoreJobType.CreateKeystore, -1, 10);
        var sync = Job(StoreJobType.SyncApp, -1, 1);
        // notDue is the oldest job but is not due for 30 minutes, so no dequeue returns it.
        var notDue = Job(StoreJobType.SyncApp, 30, 20);
        foreach (var job in new[] { keystore, sync, notDue })
            await jobs.AddAsync(job);

        // Both due jobs qualify. With a limit of 1, the test expects the SyncApp job ahead of the
        // older CreateKeystore job.
        Assert.Equal(new[] { sync.Id }, (await jobs.DequeuePendingAsync(1)).Select(x => x.Id));
        // Without a limit, the one remaining due job comes out, now marked Running. The next call
        // finds nothing.
        var second = Assert.Single(await jobs.DequeuePendingAsync());
        Assert.Equal((keystore.Id, StoreJobStatus.Running), (second.Id, second.Status));
        Assert.Empty(await jobs.DequeuePendingAsync());
        // Recent jobs list newest created first (1, 10 and 20 minutes ago), whatever their status.
        Assert.Equal(new[] { sync.Id, keystore.Id, notDue.Id }, (await jobs.GetRecentByStoreAccountAsync(accountId)).Select(x => x.Id));

        var stale = (await jobs.GetByIdAsync(sync.Id))!;
        // A StartedAt two hours back exceeds the one-hour threshold, so only this job counts as
        // stale.
        stale.StartedAt = now.AddHours(-2);
        await jobs.UpdateAsync(stale);
        // The return value is the number of jobs requeued. The keystore job, dequeued moments ago,
        // stays Running.
        Assert.Equal(1, await jobs.RequeueStaleRunningAsync(TimeSpan.FromHours(1)));
        var requeued = (await jobs.GetByIdAsync(sync.Id))!;
        Assert.Equal(StoreJobStatus.Pending, requeued.Status);
        // Requeuing resets the status to Pending and clears StartedAt.
        Assert.Null(requeued.StartedAt);
        Assert.Equal(StoreJobStatus.Running, (await jobs.GetByIdAsync(keystore.Id))?.Status);
    }
}
