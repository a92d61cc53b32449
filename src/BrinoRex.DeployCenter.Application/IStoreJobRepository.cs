/*
 * Declares storage for store jobs, with a recent list per account and dequeue and requeue
 * operations.
 */
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Application;

public interface IStoreJobRepository
{
    Task<StoreJob?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<StoreJob>> GetRecentByStoreAccountAsync(Guid storeAccountId, int top = 50, CancellationToken ct = default);
    Task<IReadOnlyList<StoreJob>> DequeuePendingAsync(int top = 10, CancellationToken ct = default);
    /// <summary>
    /// Takes the age limit as a TimeSpan and returns an int count.
    /// </summary>
    Task<int> RequeueStaleRunningAsync(TimeSpan maxAge, CancellationToken ct = default);
    Task AddAsync(StoreJob job, CancellationToken ct = default);
    Task UpdateAsync(StoreJob job, CancellationToken ct = default);
}
