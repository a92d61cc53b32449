/*
 * Stores and reads deployment execution records through Entity Framework Core. Each call opens its
 * own context from the factory and disposes it before returning, so calls share no state beyond
 * the factory. Reads are no-tracking queries, and most list queries skip archived rows unless the
 * method name says otherwise. Writes either attach a whole entity and save it, or run set-based
 * updates and deletes straight against the database by id.
 */
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Storage.Repositories;

public sealed class DeploymentExecutionRepository : IDeploymentExecutionRepository
{
    /// <summary>
    /// A factory rather than one injected context, so every method works on its own short-lived
    /// context and concurrent calls never share one.
    /// </summary>
    private readonly IDbContextFactory<DeployCenterDbContext> _factory;

    public DeploymentExecutionRepository(IDbContextFactory<DeployCenterDbContext> factory)
    {
        _factory = factory;
    }

    public async Task<DeploymentExecution?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Returns null when no row matches. Because the result is untracked, edits to it are only
        // persisted by passing it to UpdateAsync.
        return await db.DeploymentExecutions.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    /// <summary>
    /// Both pipeline and key must match, so the same key under a different pipeline is a separate
    /// execution.
    /// </summary>
    public async Task<DeploymentExecution?> GetByIdempotencyKeyAsync(Guid pipelineId, string idempotencyKey, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.DeploymentExecutions.AsNoTracking()
            .FirstOrDefaultAsync(x => x.PipelineId == pipelineId && x.TriggerIdempotencyKey == idempotencyKey, ct);
    }

    /// <summary>
    /// Several executions may share a trigger ref; the newest by CreatedAt is returned. Archived
    /// rows are not filtered out here.
    /// </summary>
    public async Task<DeploymentExecution?> GetByPipelineAndTriggerRefAsync(Guid pipelineId, string triggerRef, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.DeploymentExecutions.AsNoTracking()
            .Where(x => x.PipelineId == pipelineId && x.TriggerRef == triggerRef)
            .OrderByDescending(x => x.CreatedAt)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Yields the root plus every execution whose RootExecutionId points at it, newest first,
    /// skipping archived rows. An archived root is dropped too, leaving only its unarchived
    /// descendants.
    /// </summary>
    public async Task<IReadOnlyList<DeploymentExecution>> GetChainByRootIdAsync(Guid rootExecutionId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.DeploymentExecutions.AsNoTracking()
            .Where(x => (x.Id == rootExecutionId || x.RootExecutionId == rootExecutionId) && !x.IsArchived)
            .OrderByDescending(x => x.CreatedAt)
            .ToListAsync(ct);
    }

    /// <summary>
    /// The limit applies after the newest-first ordering, so top = 20 gives the 20 latest
    /// unarchived executions; top = 0 gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<DeploymentExecution>> GetRecentByPipelineAsync(Guid pipelineId, int top = 20, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.DeploymentExecutions.AsNoTracking()
            .Where(x => x.PipelineId == pipelineId && !x.IsArchived)
            .OrderByDescending(x => x.CreatedAt)
            .Take(top)
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<DeploymentExecution>> GetRecentAsync(int top = 50, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.DeploymentExecutions.AsNoTracking()
            .Where(x => !x.IsArchived)
            .OrderByDescending(x => x.CreatedAt)
            .Take(top)
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<DeploymentExecution>> GetRecentIncludingArchivedAsync(int top = 50, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.DeploymentExecutions.AsNoTracking()
            .OrderByDescending(x => x.CreatedAt)
            .Take(top)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Oldest first, so earlier executions are picked up before later ones. Unlike GetPendingAsync,
    /// this also includes Resuming executions.
    /// </summary>
    public async Task<IReadOnlyList<DeploymentExecution>> GetSchedulableAsync(int maxCount = 20, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.DeploymentExecutions.AsNoTracking()
            .Where(x => (x.Status == DeploymentExecutionStatus.Pending
                || x.Status == DeploymentExecutionStatus.Queued
                || x.Status == DeploymentExecutionStatus.Resuming)
                && !x.IsArchived)
            .OrderBy(x => x.CreatedAt)
            .Take(maxCount)
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<DeploymentExecution>> GetPendingAsync(int maxCount = 10, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.DeploymentExecutions.AsNoTracking()
            .Where(x => (x.Status == DeploymentExecutionStatus.Pending || x.Status == DeploymentExecutionStatus.Queued)
                && !x.IsArchived)
            .OrderBy(x => x.CreatedAt)
            .Take(maxCount)
            .ToListAsync(ct);
    }

    /// <summary>
    /// The added entity is tracked only by this context, which is disposed on return.
    /// </summary>
    public async Task AddAsync(DeploymentExecution execution, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.DeploymentExecutions.Add(execution);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(DeploymentExecution execution, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Update marks every property as modified, so all columns are overwritten from the passed
        // object, including values that have gone stale since it was read.
        db.DeploymentExecutions.Update(execution);
        await db.SaveChangesAsync(ct);
    }

    public async Task ArchiveAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Runs a single UPDATE in the database without loading the row or calling SaveChanges. An
        // unknown id affects zero rows and raises no error.
        await db.DeploymentExecutions.Where(x => x.Id == id)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.IsArchived, true), ct);
    }

    public async Task UnarchiveAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        await db.DeploymentExecutions.Where(x => x.Id == id)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.IsArchived, false), ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Deletes in one statement without loading the entity; a missing id simply deletes
        // nothing.
        await db.DeploymentExecutions.Where(x => x.Id == id).ExecuteDeleteAsync(ct);
    }
}
