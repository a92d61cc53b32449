/*
 * Stores environment secrets keyed by environment id and name. As the tests use it, an upsert on
 * an existing name replaces its cipher text in place, and the list comes back ordered by name.
 */
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Application;

public interface IEnvironmentSecretRepository
{
    Task<IReadOnlyList<EnvironmentSecret>> GetByEnvironmentAsync(Guid environmentId, CancellationToken ct = default);
    Task<EnvironmentSecret?> GetByEnvironmentAndNameAsync(Guid environmentId, string name, CancellationToken ct = default);
    Task UpsertAsync(EnvironmentSecret secret, CancellationToken ct = default);
    Task DeleteAsync(Guid environmentId, string name, CancellationToken ct = default);
    Task DeleteByEnvironmentAsync(Guid environmentId, CancellationToken ct = default);
}
