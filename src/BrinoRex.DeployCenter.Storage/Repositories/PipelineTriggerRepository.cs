/*
 * Persists PipelineTriggers with a fresh context per call. Trigger lists are sorted oldest first
 * by CreatedAt. Triggers can also be looked up by exact token. GetDueSchedulesAsync picks the
 * enabled schedule triggers whose NextDueAt has been reached.
 */
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Storage.Repositories;

public sealed class PipelineTriggerRepository : IPipelineTriggerRepository
{
    private readonly IDbContextFactory<DeployCenterDbContext> _factory;

    public PipelineTriggerRepository(IDbContextFactory<DeployCenterDbContext> factory)
        => _factory = factory;

    public async Task<PipelineTrigger?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.PipelineTriggers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    public async Task<IReadOnlyList<PipelineTrigger>> GetByPipelineAsync(Guid pipelineId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Oldest trigger first, by CreatedAt ascending.
        return await db.PipelineTriggers
            .AsNoTracking()
            .Where(x => x.PipelineId == pipelineId)
            .OrderBy(x => x.CreatedAt)
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<PipelineTrigger>> GetAllAsync(CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Returns triggers of every pipeline, oldest first; an empty table gives an empty list.
        return await db.PipelineTriggers
            .AsNoTracking()
            .OrderBy(x => x.CreatedAt)
            .ToListAsync(ct);
    }

    public async Task<PipelineTrigger?> GetByTokenAsync(string token, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Matches Token exactly and returns null when no trigger has it.
        return await db.PipelineTriggers
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Token == token, ct);
    }

    public async Task<IReadOnlyList<PipelineTrigger>> GetDueSchedulesAsync(DateTimeOffset now, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Keeps only enabled Schedule triggers whose NextDueAt is set and not later than now. For
        // example, with triggers due five minutes before now, exactly at now, and one minute after
        // now, the first two are returned and the third is not. Results are sorted so the most
        // overdue comes first.
        return await db.PipelineTriggers
            .AsNoTracking()
            .Where(x => x.Kind == TriggerKind.Schedule && x.IsEnabled && x.NextDueAt != null && x.NextDueAt <= now)
            .OrderBy(x => x.NextDueAt)
            .ToListAsync(ct);
    }

    public async Task AddAsync(PipelineTrigger trigger, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.PipelineTriggers.Add(trigger);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(PipelineTrigger trigger, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Update marks every column of the detached trigger as modified, including NextDueAt and
        // IsEnabled.
        db.PipelineTriggers.Update(trigger);
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Deletes directly in the database; an unknown id removes nothing and does not throw.
        await db.PipelineTriggers.Where(x => x.Id == id).ExecuteDeleteAsync(ct);
    }
}
