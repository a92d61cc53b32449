/*
 * Reads and writes Project rows through Entity Framework Core, creating a new context from the
 * factory for every call and disposing it before the call returns. No context or tracked entity
 * outlives a call. Entities that are returned are detached, so edits to them reach the database
 * only when passed back to UpdateAsync.
 */
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Storage.Repositories;

public sealed class ProjectRepository : IProjectRepository
{
    private readonly IDbContextFactory<DeployCenterDbContext> _factory;

    public ProjectRepository(IDbContextFactory<DeployCenterDbContext> factory) => _factory = factory;

    public async Task<Project?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Returns null when no row has this id.
        return await db.Projects.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    public async Task<Project?> GetByKeyAsync(string key, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.Projects.AsNoTracking().FirstOrDefaultAsync(x => x.Key == key, ct);
    }

    public async Task<IReadOnlyList<Project>> GetAllAsync(CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Sorted by Key in the database, so the order follows the database's collation.
        return await db.Projects.AsNoTracking().OrderBy(x => x.Key).ToListAsync(ct);
    }

    public async Task AddAsync(Project project, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.Projects.Add(project);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(Project project, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Update attaches the detached entity as modified, so every mapped column is written, not
        // only changed ones; if no row has its Id, SaveChangesAsync finds zero rows affected and
        // throws DbUpdateConcurrencyException.
        db.Projects.Update(project);
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Runs one DELETE in the database without loading the row or calling SaveChanges; an
        // unknown id deletes zero rows and raises no error.
        await db.Projects.Where(x => x.Id == id).ExecuteDeleteAsync(ct);
    }
}
