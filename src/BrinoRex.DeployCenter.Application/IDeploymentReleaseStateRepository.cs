/*
 * Reads the release state of one pipeline and upserts its active slot, previous slot and last
 * successful execution, returning the stored state.
 */
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Application;

public interface IDeploymentReleaseStateRepository
{
    Task<DeploymentReleaseState?> GetByPipelineAsync(Guid pipelineId, CancellationToken ct = default);
    Task<DeploymentReleaseState> UpsertAsync(Guid pipelineId, string activeSlot, string previousSlot, Guid? lastSuccessfulExecutionId, CancellationToken ct = default);
}
