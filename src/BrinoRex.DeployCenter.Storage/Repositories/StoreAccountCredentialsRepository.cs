/*
 * Reads and writes the stored credentials of a store account with EF Core, using one context per
 * call and keying lookup and deletion by the store account id. Updates attach the passed object
 * and turn a zero-row save into an InvalidOperationException that carries the entity id.
 */
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Storage.Repositories;

/// <summary>
/// Pg-реализация <see cref="IStoreAccountCredentialsRepository"/>: учётные данные store.
/// </summary>
public sealed class StoreAccountCredentialsRepository : IStoreAccountCredentialsRepository
{
    private readonly IDbContextFactory<DeployCenterDbContext> _factory;

    public StoreAccountCredentialsRepository(IDbContextFactory<DeployCenterDbContext> factory) => _factory = factory;

    public async Task<StoreAccountCredentials?> GetByStoreAccountIdAsync(Guid storeAccountId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Returns the first matching row or null; the entity is detached, so edits to it persist
        // only through UpdateAsync.
        return await db.StoreAccountCredentials.AsNoTracking()
            .FirstOrDefaultAsync(x => x.StoreAccountId == storeAccountId, ct);
    }

    public async Task AddAsync(StoreAccountCredentials credentials, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.StoreAccountCredentials.Add(credentials);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(StoreAccountCredentials credentials, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.StoreAccountCredentials.Update(credentials);
        try
        {
            // EF Core raises DbUpdateConcurrencyException when the UPDATE affects no rows, for
            // example after the record was deleted; it is rewrapped below with the original
            // exception kept as the inner exception.
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateConcurrencyException ex)
        {
            throw new InvalidOperationException(
                $"Failed to update StoreAccountCredentials with Id={credentials.Id}: document not found", ex);
        }
    }

    public async Task DeleteByStoreAccountIdAsync(Guid storeAccountId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Removes the account's credentials in one statement; having nothing to delete is not an
        // error.
        await db.StoreAccountCredentials.Where(x => x.StoreAccountId == storeAccountId).ExecuteDeleteAsync(ct);
    }
}
