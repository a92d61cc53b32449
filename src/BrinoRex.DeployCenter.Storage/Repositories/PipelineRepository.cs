/*
 * Reads and writes Pipeline rows through Entity Framework Core. Each call opens its own context
 * from the factory and disposes it when the call ends, so no tracked state is shared between
 * calls. Reads return untracked entities, which callers change and pass back to UpdateAsync.
 */
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Storage.Repositories;

public sealed class PipelineRepository : IPipelineRepository
{
    private readonly IDbContextFactory<DeployCenterDbContext> _factory;

    public PipelineRepository(IDbContextFactory<DeployCenterDbContext> factory)
        => _factory = factory;

    public async Task<Pipeline?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Returns null when no pipeline has this id.
        return await db.Pipelines.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    public async Task<Pipeline?> GetByKeyAsync(string key, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.Pipelines.AsNoTracking().FirstOrDefaultAsync(x => x.Key == key, ct);
    }

    public async Task<IReadOnlyList<Pipeline>> GetByProjectAsync(Guid projectId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // There is no OrderBy, so the list comes back in whatever order the database yields.
        return await db.Pipelines
            .AsNoTracking()
            .Where(x => x.ProjectId == projectId)
            .ToListAsync(ct);
    }

    public async Task AddAsync(Pipeline pipeline, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.Pipelines.Add(pipeline);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(Pipeline pipeline, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Update attaches the detached entity and marks it modified, so every column is written,
        // not only the changed ones.
        db.Pipelines.Update(pipeline);
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // ExecuteDeleteAsync sends the DELETE directly without SaveChanges; an unknown id deletes
        // zero rows and raises no error.
        await db.Pipelines.Where(x => x.Id == id).ExecuteDeleteAsync(ct);
    }
}
