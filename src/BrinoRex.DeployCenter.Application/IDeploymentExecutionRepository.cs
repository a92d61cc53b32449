/*
 * Declares the storage operations for deployment executions: single lookups, capped lists of
 * recent, schedulable and pending executions, and add, update, archive, unarchive and delete by
 * id. The example program adds one execution and then lists it with GetRecentByPipelineAsync.
 */
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Application;

public interface IDeploymentExecutionRepository
{
    Task<DeploymentExecution?> GetByIdAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Both the idempotency-key lookup and the trigger-ref lookup are scoped to one pipeline, and
    /// their nullable results mean callers must handle a miss.
    /// </summary>
    Task<DeploymentExecution?> GetByIdempotencyKeyAsync(Guid pipelineId, string idempotencyKey, CancellationToken ct = default);
    Task<DeploymentExecution?> GetByPipelineAndTriggerRefAsync(Guid pipelineId, string triggerRef, CancellationToken ct = default);
    /// <summary>
    /// Takes a root execution id, the kind of value a DeploymentExecution keeps in its nullable
    /// RootExecutionId.
    /// </summary>
    Task<IReadOnlyList<DeploymentExecution>> GetChainByRootIdAsync(Guid rootExecutionId, CancellationToken ct = default);
    /// <summary>
    /// The list caps have defaults: 20 per pipeline, 50 for both recent lists, 20 schedulable and
    /// 10 pending.
    /// </summary>
    Task<IReadOnlyList<DeploymentExecution>> GetRecentByPipelineAsync(Guid pipelineId, int top = 20, CancellationToken ct = default);
    Task<IReadOnlyList<DeploymentExecution>> GetRecentAsync(int top = 50, CancellationToken ct = default);
    Task<IReadOnlyList<DeploymentExecution>> GetRecentIncludingArchivedAsync(int top = 50, CancellationToken ct = default);
    Task<IReadOnlyList<DeploymentExecution>> GetSchedulableAsync(int maxCount = 20, CancellationToken ct = default);
    Task<IReadOnlyList<DeploymentExecution>> GetPendingAsync(int maxCount = 10, CancellationToken ct = default);
    Task AddAsync(DeploymentExecution execution, CancellationToken ct = default);
    Task UpdateAsync(DeploymentExecution execution, CancellationToken ct = default);
    Task ArchiveAsync(Guid id, CancellationToken ct = default);
    Task UnarchiveAsync(Guid id, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
