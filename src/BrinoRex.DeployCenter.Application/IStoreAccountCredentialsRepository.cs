/*
 * Declares storage for a store account's credentials, read and deleted by the account id rather
 * than by their own id.
 */
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Application;

public interface IStoreAccountCredentialsRepository
{
    Task<StoreAccountCredentials?> GetByStoreAccountIdAsync(Guid storeAccountId, CancellationToken ct = default);
    Task AddAsync(StoreAccountCredentials credentials, CancellationToken ct = default);
    Task UpdateAsync(StoreAccountCredentials credentials, CancellationToken ct = default);
    Task DeleteByStoreAccountIdAsync(Guid storeAccountId, CancellationToken ct = default);
}
