/*
 * Declares storage for step executions: lookups by id or by parent deployment, add and update, and
 * lists by state.
 */
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Application;

public interface IDeploymentStepExecutionRepository
{
    Task<DeploymentStepExecution?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<DeploymentStepExecution>> GetByDeploymentAsync(Guid deploymentExecutionId, CancellationToken ct = default);
    Task AddAsync(DeploymentStepExecution stepExecution, CancellationToken ct = default);
    Task UpdateAsync(DeploymentStepExecution stepExecution, CancellationToken ct = default);
    /// <summary>
    /// The two state lists line up with the DeploymentStepStatus values Running and WaitingApproval
    /// and take no size cap.
    /// </summary>
    Task<IReadOnlyList<DeploymentStepExecution>> GetRunningAsync(CancellationToken ct = default);
    Task<IReadOnlyList<DeploymentStepExecution>> GetWaitingApprovalAsync(CancellationToken ct = default);
}
