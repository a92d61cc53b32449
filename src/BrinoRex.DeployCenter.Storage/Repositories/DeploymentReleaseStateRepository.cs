/*
 * Stores one release-state row per pipeline, holding the active slot, the previous slot and the
 * last successful execution. Every method opens its own short-lived context from the factory, so
 * returned entities are detached and no state is shared between calls. Writes go through an upsert
 * that reads the pipeline's row and then either inserts or modifies it, with one retry if the save
 * fails with a database update error.
 */
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Storage.Repositories;

public sealed class DeploymentReleaseStateRepository : IDeploymentReleaseStateRepository
{
    private readonly IDbContextFactory<DeployCenterDbContext> _factory;

    public DeploymentReleaseStateRepository(IDbContextFactory<DeployCenterDbContext> factory)
    {
        _factory = factory;
    }

    public async Task<DeploymentReleaseState?> GetByPipelineAsync(Guid pipelineId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Returns a detached copy, or null when the pipeline has no state yet.
        return await db.DeploymentReleaseStates.AsNoTracking()
            .FirstOrDefaultAsync(x => x.PipelineId == pipelineId, ct);
    }

    public async Task<DeploymentReleaseState> UpsertAsync(Guid pipelineId, string activeSlot, string previousSlot, Guid? lastSuccessfulExecutionId, CancellationToken ct = default)
    {
        try
        {
            return await UpsertCoreAsync(pipelineId, activeSlot, previousSlot, lastSuccessfulExecutionId, ct);
        }
        catch (DbUpdateException)
        {
            // The retry repeats the read in a fresh context, so if the first save failed because a
            // row for this pipeline appeared after the first read, this pass updates that row; a
            // second failure propagates to the caller.
            return await UpsertCoreAsync(pipelineId, activeSlot, previousSlot, lastSuccessfulExecutionId, ct);
        }
    }

    private async Task<DeploymentReleaseState> UpsertCoreAsync(Guid pipelineId, string activeSlot, string previousSlot, Guid? lastSuccessfulExecutionId, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);

        // This is a tracked query, so the changes made below are detected on save.
        var existing = await db.DeploymentReleaseStates
            .FirstOrDefaultAsync(x => x.PipelineId == pipelineId, ct);

        var now = DateTimeOffset.UtcNow;
        if (existing is null)
        {
            existing = new DeploymentReleaseState
            {
                Id = Guid.NewGuid(),
                PipelineId = pipelineId,
                ActiveSlot = activeSlot,
                PreviousSlot = previousSlot,
                LastSuccessfulExecutionId = lastSuccessfulExecutionId,
                UpdatedAt = now
            };
            db.DeploymentReleaseStates.Add(existing);
        }
        else
        {
            existing.ActiveSlot = activeSlot;
            existing.PreviousSlot = previousSlot;
            existing.LastSuccessfulExecutionId = lastSuccessfulExecutionId;
            existing.UpdatedAt = now;
            db.DeploymentReleaseStates.Update(existing);
        }

        await db.SaveChangesAsync(ct);
        return existing;
    }
}
