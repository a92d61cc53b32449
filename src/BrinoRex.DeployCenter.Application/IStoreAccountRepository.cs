/*
 * Declares storage for store accounts, by id or as a list, with add, update and delete.
 */
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Application;

public interface IStoreAccountRepository
{
    Task<StoreAccount?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<StoreAccount>> GetAllAsync(CancellationToken ct = default);
    Task AddAsync(StoreAccount account, CancellationToken ct = default);
    Task UpdateAsync(StoreAccount account, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
