/*
 * Declares storage for runners, found by id, name or token hash, with two narrow writes for
 * liveness.
 */
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Application;

public interface IRunnerRepository
{
    Task<Runner?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<Runner?> GetByNameAsync(string name, CancellationToken ct = default);
    Task<Runner?> GetByTokenHashAsync(string tokenHash, CancellationToken ct = default);
    Task<IReadOnlyList<Runner>> GetAllAsync(CancellationToken ct = default);
    Task AddAsync(Runner runner, CancellationToken ct = default);
    Task UpdateAsync(Runner runner, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
    Task TouchLastSeenAsync(Guid id, DateTimeOffset when, CancellationToken ct = default);
    /// <summary>
    /// Takes a time plus optional performance and capabilities JSON, matching PerformanceJson and
    /// CapabilitiesJson; TouchLastSeenAsync takes only the time.
    /// </summary>
    Task UpdateHeartbeatAsync(Guid id, DateTimeOffset when, string? performanceJson, string? capabilitiesJson, CancellationToken ct = default);
}
