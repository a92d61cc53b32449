/*
 * Holds one step of a deployment execution with its status, start time and log text.
 */
namespace BrinoRex.DeployCenter.Domain;

public class DeploymentStepExecution
{
    public Guid Id { get; set; }
    public Guid DeploymentExecutionId { get; set; }
    public int Order { get; set; }
    public DeploymentStepStatus Status { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    /// <summary>
    /// The log starts empty; the example stores a log here and reads it back before and after
    /// redaction.
    /// </summary>
    public string Log { get; set; } = string.Empty;
    public DeploymentExecution? DeploymentExecution { get; set; }
    public PipelineStep? PipelineStep { get; set; }
}
