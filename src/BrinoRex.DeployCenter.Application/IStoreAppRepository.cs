/*
 * Declares storage for apps under a store account. An app can also be found by its external id
 * within one account.
 */
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Application;

public interface IStoreAppRepository
{
    Task<StoreApp?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<StoreApp>> GetByStoreAccountAsync(Guid storeAccountId, CancellationToken ct = default);
    Task<StoreApp?> GetByExternalAppIdAsync(Guid storeAccountId, string externalAppId, CancellationToken ct = default);
    Task AddAsync(StoreApp app, CancellationToken ct = default);
    Task UpdateAsync(StoreApp app, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
