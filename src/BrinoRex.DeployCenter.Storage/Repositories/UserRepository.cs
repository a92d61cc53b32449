/*
 * Reads and writes User rows, each call getting its own context from the factory and disposing it
 * before returning. Users are found by id, username or email, and lists are ordered by Username.
 * UserRoles are not loaded by these queries, so returned users keep an empty list unless filled
 * elsewhere.
 */
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Storage.Repositories;

public sealed class UserRepository : IUserRepository
{
    private readonly IDbContextFactory<DeployCenterDbContext> _factory;

    public UserRepository(IDbContextFactory<DeployCenterDbContext> factory) => _factory = factory;

    public async Task<User?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    public async Task<User?> GetByUsernameAsync(string username, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Exact match evaluated by the database, so case handling depends on its collation; null
        // when absent.
        return await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Username == username, ct);
    }

    public async Task<User?> GetByEmailAsync(string email, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // If several users share an email, which one is returned is not defined, because there is
        // no ordering.
        return await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Email == email, ct);
    }

    public async Task<IReadOnlyList<User>> GetAllAsync(CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.Users.AsNoTracking().OrderBy(x => x.Username).ToListAsync(ct);
    }

    public async Task AddAsync(User user, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.Users.Add(user);
        // Add also tracks as Added any UserRole objects in the user's list, so they are inserted
        // in the same SaveChangesAsync.
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(User user, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Update attaches the user together with reachable related entities such as its UserRoles
        // and writes every mapped column; a missing row throws DbUpdateConcurrencyException.
        db.Users.Update(user);
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Executes the delete at once in the database; rows in UserRoles are handled only by
        // database foreign-key rules.
        await db.Users.Where(x => x.Id == id).ExecuteDeleteAsync(ct);
    }
}
