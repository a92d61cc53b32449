/*
 * Stores deployment job executions with EF Core and moves them through a runner lifecycle. Each
 * call opens its own short-lived context from the factory, so reads return detached entities and
 * calls share no tracked state. Runners claim Pending jobs, renew leases while the jobs are
 * Claimed or Running, and finish them through TryCompleteAsync. A sweeper finds lapsed leases with
 * GetExpiredLeasesAsync and requeues or fails them. Each racing state change is one conditional
 * UPDATE whose affected-row count tells the caller whether it won, and each of these, like
 * UpdateAsync, increments Version.
 */
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Storage.Repositories;

public sealed class DeploymentJobExecutionRepository : IDeploymentJobExecutionRepository
{
    private readonly IDbContextFactory<DeployCenterDbContext> _factory;

    public DeploymentJobExecutionRepository(IDbContextFactory<DeployCenterDbContext> factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// The entity is read without tracking, so changes made to it only reach the database when it
    /// is passed back to UpdateAsync or TryUpdateAsync.
    /// </summary>
    public async Task<DeploymentJobExecution?> GetByIdAsync(
        Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.DeploymentJobExecutions
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    public async Task<IReadOnlyList<DeploymentJobExecution>> GetByExecutionAsync(
        Guid executionId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Sorting by Order returns the jobs of one execution in their defined sequence. An unknown
        // executionId yields an empty list, not null.
        return await db.DeploymentJobExecutions
            .AsNoTracking()
            .Where(x => x.DeploymentExecutionId == executionId)
            .OrderBy(x => x.Order)
            .ToListAsync(ct);
    }

    public async Task<bool> AddRangeAsync(
        IReadOnlyList<DeploymentJobExecution> jobs, CancellationToken ct = default)
    {
        // An empty batch reports success without opening a context or touching the database.
        if (jobs.Count == 0) return true;

        await using var db = await _factory.CreateDbContextAsync(ct);
        db.DeploymentJobExecutions.AddRange(jobs);
        try
        {
            // All jobs go in one SaveChangesAsync call. A DbUpdateException, such as a key or
            // constraint violation, turns into false instead of propagating, while other
            // exceptions still surface.
            await db.SaveChangesAsync(ct);
            return true;
        }
        catch (DbUpdateException)
        {
            return false;
        }
    }

    public async Task UpdateAsync(
        DeploymentJobExecution job, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Update attaches the detached entity with every property marked modified. Setting
        // Version's original value to the caller's copy makes that value the one EF Core compares
        // against the stored row.
        db.DeploymentJobExecutions.Update(job).Property(x => x.Version).OriginalValue = job.Version;
        // The increment happens after attaching but before saving, so the row is written with the
        // next Version. For example, a caller holding Version 4 saves against 4 and writes 5.
        job.Version += 1;
        await db.SaveChangesAsync(ct);
    }

    public async Task<bool> TryUpdateAsync(
        DeploymentJobExecution job, CancellationToken ct = default)
    {
        try
        {
            // When the stored Version no longer matches the caller's copy, EF Core raises
            // DbUpdateConcurrencyException, and this method turns it into false.
            await UpdateAsync(job, ct);
            return true;
        }
        catch (DbUpdateConcurrencyException)
        {
            // Undo the local Version bump so the caller's entity keeps the
            // version it had before the failed update.
            job.Version -= 1;
            return false;
        }
    }

    // TryClaimAsync compare-and-swap: flips a Pending job to Claimed, but only
    // when no other runner has claimed it yet (status still Pending). Two
    // concurrent runners polling the same pending jobs both pass the query
    // filter; exactly one wins because the UPDATE's WHERE clause (Status ==
    // Pending) matches zero rows on the second caller. Returns true when this
    // caller won the claim, false otherwise — a false result simply means the
    // job belongs to another runner now, the caller skips it.
    public async Task<bool> TryClaimAsync(
        Guid jobExecutionId,
        Guid runnerId,
        string runnerName,
        DateTimeOffset leaseUntil,
        CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var updated = await db.DeploymentJobExecutions
            .Where(x => x.Id == jobExecutionId
                     && x.Status == JobExecutionStatus.Pending)
            .ExecuteUpdateAsync(s => s
                .SetProperty(x => x.Status, JobExecutionStatus.Claimed)
                .SetProperty(x => x.RunnerId, runnerId)
                .SetProperty(x => x.RunnerName, runnerName)
                .SetProperty(x => x.LeaseUntil, leaseUntil)
                .SetProperty(x => x.Version, x => x.Version + 1), ct);
        return updated == 1;
    }

    public async Task<IReadOnlyList<DeploymentJobExecution>> GetActiveByRunnerAsync(
        Guid runnerId,
        CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Only Claimed or Running jobs of this runner are returned, oldest QueuedAt first.
        // Finished, failed and requeued jobs drop out.
        return await db.DeploymentJobExecutions
            .AsNoTracking()
            .Where(x => x.RunnerId == runnerId
                     && (x.Status == JobExecutionStatus.Claimed
                      || x.Status == JobExecutionStatus.Running))
            .OrderBy(x => x.QueuedAt)
            .ToListAsync(ct);
    }

    public async Task RenewLeaseAsync(
        IReadOnlyCollection<Guid> jobExecutionIds,
        DateTimeOffset leaseUntil,
        CancellationToken ct = default)
    {
        // Returning early skips opening a context and sending an empty id list to the query.
        if (jobExecutionIds.Count == 0) return;

        await using var db = await _factory.CreateDbContextAsync(ct);
        // Ids whose jobs are no longer Claimed or Running, for example after a sweeper released
        // them, are skipped without any error. Version is not changed by a renewal.
        await db.DeploymentJobExecutions
            .Where(x => jobExecutionIds.Contains(x.Id)
                     && (x.Status == JobExecutionStatus.Claimed
                      || x.Status == JobExecutionStatus.Running))
            .ExecuteUpdateAsync(s => s
                .SetProperty(x => x.LeaseUntil, leaseUntil), ct);
    }

    public async Task<IReadOnlyList<DeploymentJobExecution>> GetExpiredLeasesAsync(
        DateTimeOffset now,
        CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // The strict less-than mirrors TryCompleteAsync's greater-or-equal test. A lease ending at
        // exactly now still counts as live and is not reported here.
        return await db.DeploymentJobExecutions
            .AsNoTracking()
            .Where(x => (x.Status == JobExecutionStatus.Claimed
                      || x.Status == JobExecutionStatus.Running)
                     && x.LeaseUntil != null
                     && x.LeaseUntil < now)
            .ToListAsync(ct);
    }

    // Lost-lease handoff. With requeue the job goes back to Pending with no
    // runner, lease or start time; otherwise it is marked Failed. The predicate
    // requires Status is Claimed/Running AND the lease is still past expiry AND,
    // when the caller knows which runner owned the row, RunnerId still matches
    // that runner, so a row that was reassigned in the meantime is left alone.
    public async Task<bool> TryReleaseExpiredLeaseAsync(
        Guid jobExecutionId,
        Guid? expectedRunnerId,
        bool requeue,
        int newAttempt,
        string? error,
        DateTimeOffset now,
        CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var updated = await db.DeploymentJobExecutions
            .Where(x => x.Id == jobExecutionId
                     && (x.Status == JobExecutionStatus.Claimed
                      || x.Status == JobExecutionStatus.Running)
                     && x.LeaseUntil != null
                     && x.LeaseUntil < now
                     && (expectedRunnerId == null
                      || x.RunnerId == expectedRunnerId))
            .ExecuteUpdateAsync(s =>
            {
                // The builder is filled imperatively, so one ExecuteUpdateAsync call serves both
                // branches and the chosen branch decides the SET list.
                if (requeue)
                {
                    s.SetProperty(x => x.Status, JobExecutionStatus.Pending)
                     .SetProperty(x => x.Attempt, newAttempt)
                     .SetProperty(x => x.RunnerId, (Guid?)null)
                     .SetProperty(x => x.RunnerName, (string?)null)
                     .SetProperty(x => x.LeaseUntil, (DateTimeOffset?)null)
                     .SetProperty(x => x.StartedAt, (DateTimeOffset?)null)
                     .SetProperty(x => x.Error, error)
                     .SetProperty(x => x.Version, x => x.Version + 1);
                }
                else
                {
                    // In the fail branch, RunnerId, RunnerName, StartedAt and Attempt keep their
                    // values and newAttempt is not used.
                    s.SetProperty(x => x.Status, JobExecutionStatus.Failed)
                     .SetProperty(x => x.FinishedAt, now)
                     .SetProperty(x => x.LeaseUntil, (DateTimeOffset?)null)
                     .SetProperty(x => x.Error, error)
                     .SetProperty(x => x.Version, x => x.Version + 1);
                }
            }, ct);
        return updated == 1;
    }

    public async Task<bool> TryCompleteAsync(
        Guid jobExecutionId,
        Guid runnerId,
        JobExecutionStatus status,
        string? error,
        bool markFinished,
        DateTimeOffset now,
        CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Completion needs the same runner and a lease that has not lapsed. With a lease until
        // 10:05, a call at 10:04 succeeds, while one at 10:06 matches no row and returns false,
        // leaving the job to the expired-lease handling.
        var updated = await db.DeploymentJobExecutions
            .Where(x => x.Id == jobExecutionId
                     && x.RunnerId == runnerId
                     && (x.Status == JobExecutionStatus.Claimed
                      || x.Status == JobExecutionStatus.Running)
                     && x.LeaseUntil != null
                     && x.LeaseUntil >= now)
            .ExecuteUpdateAsync(s => s
                .SetProperty(x => x.Status, status)
                .SetProperty(x => x.Error, error)
                .SetProperty(x => x.LeaseUntil, (DateTimeOffset?)null)
                .SetProperty(x => x.FinishedAt, markFinished ? now : (DateTimeOffset?)null)
                .SetProperty(x => x.Version, x => x.Version + 1), ct);
        // The status is written exactly as passed in. When markFinished is false, FinishedAt is
        // set to null instead of the current time.
        return updated == 1;
    }
}
