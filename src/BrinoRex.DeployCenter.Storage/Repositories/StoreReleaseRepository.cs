/*
 * Persists store releases, each tied to a store app, through Entity Framework Core with a new
 * context per call. Reads are untracked; edits go back through UpdateAsync, which attaches the
 * release and saves all its columns.
 */
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Storage.Repositories;

public sealed class StoreReleaseRepository : IStoreReleaseRepository
{
    private readonly IDbContextFactory<DeployCenterDbContext> _factory;
    public StoreReleaseRepository(IDbContextFactory<DeployCenterDbContext> factory) { _factory = factory; }

    public async Task<StoreRelease?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.StoreReleases.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    /// <summary>
    /// Scoped to one app: the same external release id under a different app does not match; null
    /// when none does.
    /// </summary>
    public async Task<StoreRelease?> GetByExternalReleaseIdAsync(Guid storeAppId, string externalReleaseId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.StoreReleases.AsNoTracking()
            .FirstOrDefaultAsync(x => x.StoreAppId == storeAppId && x.ExternalReleaseId == externalReleaseId, ct);
    }

    /// <summary>
    /// All releases of the app, most recently updated first; an app with none gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<StoreRelease>> GetByStoreAppAsync(Guid storeAppId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.StoreReleases.AsNoTracking()
            .Where(x => x.StoreAppId == storeAppId)
            .OrderByDescending(x => x.UpdatedAt)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Inserts on a fresh context and saves at once, so nothing is batched across calls.
    /// </summary>
    public async Task AddAsync(StoreRelease release, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.StoreReleases.Add(release);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(StoreRelease release, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.StoreReleases.Update(release);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Removes the row directly in the database; nothing is loaded and a missing id is ignored.
    /// </summary>
    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        await db.StoreReleases.Where(x => x.Id == id).ExecuteDeleteAsync(ct);
    }
}
