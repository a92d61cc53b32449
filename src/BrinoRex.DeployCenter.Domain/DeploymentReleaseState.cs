/*
 * Holds the release state of one pipeline: the active and previous slot names, the last successful
 * execution and when it changed.
 */
namespace BrinoRex.DeployCenter.Domain;

public class DeploymentReleaseState
{
    public Guid Id { get; set; }
    public Guid PipelineId { get; set; }
    public string ActiveSlot { get; set; } = string.Empty;
    public string PreviousSlot { get; set; } = string.Empty;
    public Guid? LastSuccessfulExecutionId { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
