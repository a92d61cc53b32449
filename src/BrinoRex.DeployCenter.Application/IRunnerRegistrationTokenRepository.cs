/*
 * Declares storage for runner registration tokens. A token is looked up by its TokenHash value
 * rather than by the token itself.
 */
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Application;

public interface IRunnerRegistrationTokenRepository
{
    Task<RunnerRegistrationToken?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<RunnerRegistrationToken?> GetByTokenHashAsync(string tokenHash, CancellationToken ct = default);
    Task<IReadOnlyList<RunnerRegistrationToken>> GetAllAsync(CancellationToken ct = default);
    Task AddAsync(RunnerRegistrationToken token, CancellationToken ct = default);
    Task UpdateAsync(RunnerRegistrationToken token, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
