/*
 * Holds one job of a deployment execution, with its runner lease, attempt count and timestamps.
 */
namespace BrinoRex.DeployCenter.Domain;

public class DeploymentJobExecution
{
    public Guid Id { get; set; }
    public Guid DeploymentExecutionId { get; set; }
    public string JobKey { get; set; } = string.Empty;
    public int Order { get; set; }
    public JobExecutionStatus Status { get; set; }
    public Guid? RunnerId { get; set; }
    public string? RunnerName { get; set; }
    /// <summary>
    /// Attempt pairs with newAttempt in TryReleaseExpiredLeaseAsync, and LeaseUntil pairs with the
    /// leaseUntil arguments of claim and renew.
    /// </summary>
    public int Attempt { get; set; }
    public DateTimeOffset? LeaseUntil { get; set; }
    public DateTimeOffset? QueuedAt { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    public string? Error { get; set; }
    public int Version { get; set; }
    public DeploymentExecution? DeploymentExecution { get; set; }
}
