/*
 * Declares storage for the releases of a store app, found by id, by external release id within one
 * app, or listed per app.
 */
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Application;

public interface IStoreReleaseRepository
{
    Task<StoreRelease?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<StoreRelease?> GetByExternalReleaseIdAsync(Guid storeAppId, string externalReleaseId, CancellationToken ct = default);
    Task<IReadOnlyList<StoreRelease>> GetByStoreAppAsync(Guid storeAppId, CancellationToken ct = default);
    Task AddAsync(StoreRelease release, CancellationToken ct = default);
    Task UpdateAsync(StoreRelease release, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
