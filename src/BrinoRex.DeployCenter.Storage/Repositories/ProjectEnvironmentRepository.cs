/*
 * Persists per-project ProjectEnvironment rows with a fresh context per call. Environments are
 * looked up by id, by project, or by project plus environment key, and every read is untracked.
 */
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Storage.Repositories;

public sealed class ProjectEnvironmentRepository : IProjectEnvironmentRepository
{
    private readonly IDbContextFactory<DeployCenterDbContext> _factory;

    public ProjectEnvironmentRepository(IDbContextFactory<DeployCenterDbContext> factory)
        => _factory = factory;

    public async Task<ProjectEnvironment?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.ProjectEnvironments.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    public async Task<ProjectEnvironment?> GetByProjectAndKeyAsync(Guid projectId, string environmentKey, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Both ProjectId and EnvironmentKey must match, so a key that exists only under another
        // project yields null. If several rows match, the query sets no order to decide which one
        // is returned.
        return await db.ProjectEnvironments
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.ProjectId == projectId && x.EnvironmentKey == environmentKey, ct);
    }

    public async Task<IReadOnlyList<ProjectEnvironment>> GetByProjectAsync(Guid projectId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // No OrderBy is applied, so the order of the list is left to the database.
        return await db.ProjectEnvironments
            .AsNoTracking()
            .Where(x => x.ProjectId == projectId)
            .ToListAsync(ct);
    }

    public async Task AddAsync(ProjectEnvironment environment, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.ProjectEnvironments.Add(environment);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(ProjectEnvironment environment, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // The detached entity is attached as modified, so every column is overwritten with the
        // values the caller passed in.
        db.ProjectEnvironments.Update(environment);
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Issues the DELETE at once without SaveChanges; a missing id affects zero rows.
        await db.ProjectEnvironments.Where(x => x.Id == id).ExecuteDeleteAsync(ct);
    }
}
