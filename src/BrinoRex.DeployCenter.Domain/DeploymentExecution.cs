/*
 * Holds one run of a pipeline with its status, trigger data, archive flag and step executions.
 */
namespace BrinoRex.DeployCenter.Domain;

public class DeploymentExecution
{
    public Guid Id { get; set; }
    public Guid PipelineId { get; set; }
    public DeploymentExecutionStatus Status { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// This is nullable, and the chain lookup in IDeploymentExecutionRepository takes a root
    /// execution id.
    /// </summary>
    public Guid? RootExecutionId { get; set; }
    public string TriggerRef { get; set; } = string.Empty;
    public string? TriggerIdempotencyKey { get; set; }
    public bool IsArchived { get; set; }
    public Pipeline? Pipeline { get; set; }
    public List<DeploymentStepExecution> StepExecutions { get; set; } = new();
}
