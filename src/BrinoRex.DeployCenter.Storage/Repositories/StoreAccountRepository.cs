/*
 * Reads and writes store account rows through Entity Framework Core, opening a fresh context from
 * the factory for each call and disposing it before returning. Reads are untracked, so callers get
 * detached objects and must pass them back through UpdateAsync to save edits.
 */
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Storage.Repositories;

public sealed class StoreAccountRepository : IStoreAccountRepository
{
    private readonly IDbContextFactory<DeployCenterDbContext> _factory;
    public StoreAccountRepository(IDbContextFactory<DeployCenterDbContext> factory) { _factory = factory; }

    /// <summary>
    /// Returns null when no account has the given id.
    /// </summary>
    public async Task<StoreAccount?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.StoreAccounts.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    /// <summary>
    /// Most recently updated accounts come first; an empty table yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<StoreAccount>> GetAllAsync(CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.StoreAccounts.AsNoTracking().OrderByDescending(x => x.UpdatedAt).ToListAsync(ct);
    }

    public async Task AddAsync(StoreAccount account, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.StoreAccounts.Add(account);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Update attaches the detached account and marks it modified, so every column is written, not
    /// just the changed ones.
    /// </summary>
    public async Task UpdateAsync(StoreAccount account, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.StoreAccounts.Update(account);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Deletes in the database without loading the row; an unknown id removes nothing and raises no
    /// error.
    /// </summary>
    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        await db.StoreAccounts.Where(x => x.Id == id).ExecuteDeleteAsync(ct);
    }
}
