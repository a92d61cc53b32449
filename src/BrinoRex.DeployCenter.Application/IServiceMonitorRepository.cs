/*
 * Declares storage for service monitors. It offers a full list and an enabled list that matches
 * the IsEnabled flag, plus add, update and delete.
 */
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Application;

public interface IServiceMonitorRepository
{
    Task<ServiceMonitor?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<ServiceMonitor>> GetAllAsync(CancellationToken ct = default);
    Task<IReadOnlyList<ServiceMonitor>> GetEnabledAsync(CancellationToken ct = default);
    Task AddAsync(ServiceMonitor monitor, CancellationToken ct = default);
    Task UpdateAsync(ServiceMonitor monitor, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
