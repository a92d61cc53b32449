/*
 * Stores background store jobs and lets workers claim them. DequeuePendingAsync moves due Pending
 * jobs to Running, and RequeueStaleRunningAsync returns Running jobs that have sat too long to
 * Pending so they can be claimed again. The other methods are plain reads and writes, each with
 * its own short-lived context.
 */
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Storage.Repositories;

public sealed class StoreJobRepository : IStoreJobRepository
{
    private readonly IDbContextFactory<DeployCenterDbContext> _factory;
    public StoreJobRepository(IDbContextFactory<DeployCenterDbContext> factory) { _factory = factory; }

    public async Task<StoreJob?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.StoreJobs.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    /// <summary>
    /// Newest jobs of the account first, capped at top (50 by default).
    /// </summary>
    public async Task<IReadOnlyList<StoreJob>> GetRecentByStoreAccountAsync(Guid storeAccountId, int top = 50, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.StoreJobs.AsNoTracking()
            .Where(x => x.StoreAccountId == storeAccountId)
            .OrderByDescending(x => x.CreatedAt)
            .Take(top)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Claims up to top due jobs inside one transaction, choosing SyncApp first, then
    /// CreateKeystore, then every other type, oldest first within a type. Example: with top 1, a
    /// due CreateKeystore job and a SyncApp job created later, only the SyncApp job is claimed.
    /// </summary>
    public async Task<IReadOnlyList<StoreJob>> DequeuePendingAsync(int top = 10, CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        await using var db = await _factory.CreateDbContextAsync(ct);
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        var jobs = await db.StoreJobs
            .Where(x => x.Status == StoreJobStatus.Pending && x.NextRunAt <= now)
            .OrderBy(x => x.Type == StoreJobType.SyncApp ? 0 : x.Type == StoreJobType.CreateKeystore ? 1 : 2)
            .ThenBy(x => x.CreatedAt)
            .Take(top)
            .ToListAsync(ct);

        var claimedIds = new List<Guid>();
        foreach (var job in jobs)
        {
            // The Pending condition makes the claim conditional: if another worker already moved
            // this job to Running, zero rows change and the job is skipped rather than claimed
            // twice.
            var changed = await db.StoreJobs
                .Where(x => x.Id == job.Id && x.Status == StoreJobStatus.Pending)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(x => x.Status, StoreJobStatus.Running)
                    .SetProperty(x => x.StartedAt, now)
                    .SetProperty(x => x.UpdatedAt, now), ct);
            if (changed > 0) claimedIds.Add(job.Id);
        }

        // Re-reads the claimed rows because ExecuteUpdateAsync bypasses the entities loaded above,
        // which still show Pending; the result has no explicit order.
        var running = await db.StoreJobs.AsNoTracking()
            .Where(x => claimedIds.Contains(x.Id) && x.Status == StoreJobStatus.Running)
            .ToListAsync(ct);
        await tx.CommitAsync(ct);
        return running;
    }

    /// <summary>
    /// Resets Running jobs whose StartedAt is missing or older than now minus maxAge, makes them
    /// due at once and returns the row count. With maxAge 30 minutes at 12:00, a job started 11:20
    /// is reset; one started 11:45 is not.
    /// </summary>
    public async Task<int> RequeueStaleRunningAsync(TimeSpan maxAge, CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        var cutoff = now - maxAge;
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.StoreJobs
            .Where(x => x.Status == StoreJobStatus.Running && (x.StartedAt == null || x.StartedAt < cutoff))
            .ExecuteUpdateAsync(update => update
                .SetProperty(x => x.Status, StoreJobStatus.Pending)
                .SetProperty(x => x.NextRunAt, now)
                .SetProperty(x => x.StartedAt, (DateTimeOffset?)null)
                .SetProperty(x => x.UpdatedAt, now)
                .SetProperty(x => x.Error, "Recovered after the Deploy Center worker restarted."), ct);
    }

    public async Task AddAsync(StoreJob job, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.StoreJobs.Add(job);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(StoreJob job, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.StoreJobs.Update(job);
        await db.SaveChangesAsync(ct);
    }
}
