/*
 * Persists PipelineSteps with a fresh context per call. Steps of a pipeline can be read unordered
 * or sorted by Order. ReplaceForPipelineAsync swaps a pipeline's whole step set inside one
 * transaction.
 */
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Storage.Repositories;

public sealed class PipelineStepRepository : IPipelineStepRepository
{
    private readonly IDbContextFactory<DeployCenterDbContext> _factory;

    public PipelineStepRepository(IDbContextFactory<DeployCenterDbContext> factory)
        => _factory = factory;

    public async Task<PipelineStep?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.PipelineSteps.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    public async Task<IReadOnlyList<PipelineStep>> GetByPipelineAsync(Guid pipelineId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.PipelineSteps
            .AsNoTracking()
            .Where(x => x.PipelineId == pipelineId)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Sorts ascending by Order, so steps stored with Order 3, 1, 2 come back as 1, 2, 3; steps
    /// sharing an Order value have no defined order between them.
    /// </summary>
    public async Task<IReadOnlyList<PipelineStep>> GetOrderedByPipelineAsync(Guid pipelineId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.PipelineSteps
            .AsNoTracking()
            .Where(x => x.PipelineId == pipelineId)
            .OrderBy(x => x.Order)
            .ToListAsync(ct);
    }

    public async Task AddAsync(PipelineStep step, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.PipelineSteps.Add(step);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(PipelineStep step, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.PipelineSteps.Update(step);
        // Writes every column of the detached step, not only the changed ones.
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Runs the DELETE immediately; a missing id affects zero rows.
        await db.PipelineSteps.Where(x => x.Id == id).ExecuteDeleteAsync(ct);
    }

    public async Task ReplaceForPipelineAsync(Guid pipelineId, IReadOnlyList<PipelineStep> steps, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Ties the immediate delete and the later inserts together. If anything throws before
        // CommitAsync, disposing the uncommitted transaction undoes the delete, and the old steps
        // remain.
        await using var transaction = await db.Database.BeginTransactionAsync(ct);
        // Runs straight away inside the transaction, before any new step is added.
        await db.PipelineSteps.Where(x => x.PipelineId == pipelineId).ExecuteDeleteAsync(ct);
        foreach (var step in steps)
        {
            // Overwrites PipelineId on the caller's own objects, so each step belongs to the
            // target pipeline whatever value it held before.
            step.PipelineId = pipelineId;
            db.PipelineSteps.Add(step);
        }
        // With an empty list nothing is inserted, so the pipeline is left with no steps.
        await db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
    }
}
