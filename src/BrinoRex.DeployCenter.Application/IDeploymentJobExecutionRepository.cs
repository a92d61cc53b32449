/*
 * Declares the storage operations for job executions, including the runner lease cycle: claim a
 * job, renew its lease, find expired leases, release them and complete the job. The Try methods
 * and AddRangeAsync return a bool that callers have to check to learn whether the change took
 * effect.
 */
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Application;

public interface IDeploymentJobExecutionRepository
{
    Task<DeploymentJobExecution?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<DeploymentJobExecution>> GetByExecutionAsync(Guid executionId, CancellationToken ct = default);
    Task<bool> AddRangeAsync(IReadOnlyList<DeploymentJobExecution> jobs, CancellationToken ct = default);
    Task UpdateAsync(DeploymentJobExecution job, CancellationToken ct = default);
    Task<bool> TryUpdateAsync(DeploymentJobExecution job, CancellationToken ct = default);
    /// <summary>
    /// runnerId, runnerName and leaseUntil correspond to the RunnerId, RunnerName and LeaseUntil
    /// fields of DeploymentJobExecution.
    /// </summary>
    Task<bool> TryClaimAsync(Guid jobExecutionId, Guid runnerId, string runnerName, DateTimeOffset leaseUntil, CancellationToken ct = default);
    Task<IReadOnlyList<DeploymentJobExecution>> GetActiveByRunnerAsync(Guid runnerId, CancellationToken ct = default);
    Task RenewLeaseAsync(IReadOnlyCollection<Guid> jobExecutionIds, DateTimeOffset leaseUntil, CancellationToken ct = default);
    Task<IReadOnlyList<DeploymentJobExecution>> GetExpiredLeasesAsync(DateTimeOffset now, CancellationToken ct = default);
    /// <summary>
    /// Callers pass the current time as now, and newAttempt corresponds to the Attempt field;
    /// expectedRunnerId is nullable.
    /// </summary>
    Task<bool> TryReleaseExpiredLeaseAsync(Guid jobExecutionId, Guid? expectedRunnerId, bool requeue, int newAttempt, string? error, DateTimeOffset now, CancellationToken ct = default);
    Task<bool> TryCompleteAsync(Guid jobExecutionId, Guid runnerId, JobExecutionStatus status, string? error, bool markFinished, DateTimeOffset now, CancellationToken ct = default);
}
