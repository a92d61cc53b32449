/*
 * Declares storage for notification channels, found by id, by project and name, or as lists.
 */
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Application;

public interface INotificationChannelRepository
{
    Task<NotificationChannel?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<NotificationChannel?> GetByProjectAndNameAsync(Guid projectId, string name, CancellationToken ct = default);
    Task<IReadOnlyList<NotificationChannel>> GetAllAsync(CancellationToken ct = default);
    Task<IReadOnlyList<NotificationChannel>> GetEnabledByProjectAsync(Guid projectId, CancellationToken ct = default);
    Task AddAsync(NotificationChannel channel, CancellationToken ct = default);
    Task UpdateAsync(NotificationChannel channel, CancellationToken ct = default);
    /// <summary>
    /// attemptedAt, success and receiptJson correspond to LastDeliveryAt, LastDeliverySuccess and
    /// LastDeliveryReceiptJson, so a delivery is recorded without a full UpdateAsync.
    /// </summary>
    Task RecordDeliveryAsync(Guid id, DateTimeOffset attemptedAt, bool success, string receiptJson, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
