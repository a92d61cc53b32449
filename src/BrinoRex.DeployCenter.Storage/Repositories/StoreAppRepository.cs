/*
 * Persists store apps, each belonging to a store account, with one short-lived EF Core context per
 * call. Lookups return untracked copies, and an app found by id or by its account and external app
 * id can be edited and saved back with UpdateAsync, which writes the whole entity.
 */
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Storage.Repositories;

public sealed class StoreAppRepository : IStoreAppRepository
{
    private readonly IDbContextFactory<DeployCenterDbContext> _factory;
    public StoreAppRepository(IDbContextFactory<DeployCenterDbContext> factory) { _factory = factory; }

    public async Task<StoreApp?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.StoreApps.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    /// <summary>
    /// Lists only the given account's apps, most recently updated first; an unknown account gives
    /// an empty list.
    /// </summary>
    public async Task<IReadOnlyList<StoreApp>> GetByStoreAccountAsync(Guid storeAccountId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.StoreApps.AsNoTracking()
            .Where(x => x.StoreAccountId == storeAccountId)
            .OrderByDescending(x => x.UpdatedAt)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Matches on both account and external id, so the same external id under another account is
    /// not returned; null when absent.
    /// </summary>
    public async Task<StoreApp?> GetByExternalAppIdAsync(Guid storeAccountId, string externalAppId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.StoreApps.AsNoTracking()
            .FirstOrDefaultAsync(x => x.StoreAccountId == storeAccountId && x.ExternalAppId == externalAppId, ct);
    }

    public async Task AddAsync(StoreApp app, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.StoreApps.Add(app);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// The app arrives detached from an earlier read, so Update attaches it on this new context and
    /// marks all its properties modified before saving.
    /// </summary>
    public async Task UpdateAsync(StoreApp app, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.StoreApps.Update(app);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Issues a single DELETE statement directly; zero matching rows is not an error.
    /// </summary>
    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        await db.StoreApps.Where(x => x.Id == id).ExecuteDeleteAsync(ct);
    }
}
