/*
 * Manages Role rows through a context factory, with a fresh context for each call that is disposed
 * when the call ends. Reads are untracked, and writes commit within the same call. Roles are found
 * by id or by exact Name.
 */
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Storage.Repositories;

public sealed class RoleRepository : IRoleRepository
{
    private readonly IDbContextFactory<DeployCenterDbContext> _factory;

    public RoleRepository(IDbContextFactory<DeployCenterDbContext> factory) => _factory = factory;

    public async Task<Role?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.Roles.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    public async Task<Role?> GetByNameAsync(string name, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Name is compared in the database, so case sensitivity follows its collation; null is
        // returned when no role matches.
        return await db.Roles.AsNoTracking().FirstOrDefaultAsync(x => x.Name == name, ct);
    }

    public async Task<IReadOnlyList<Role>> GetAllAsync(CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.Roles.AsNoTracking().OrderBy(x => x.Name).ToListAsync(ct);
    }

    public async Task AddAsync(Role role, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.Roles.Add(role);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(Role role, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.Roles.Update(role);
        // Marks the whole entity modified, so all columns are written; zero affected rows throws
        // DbUpdateConcurrencyException.
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Deletes straight in the database; nothing is loaded, SaveChanges is not called, and an
        // unknown id is ignored.
        await db.Roles.Where(x => x.Id == id).ExecuteDeleteAsync(ct);
    }
}
