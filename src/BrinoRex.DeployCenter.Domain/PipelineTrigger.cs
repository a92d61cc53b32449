/*
 * Holds a schedule or webhook trigger of a pipeline, with an enable flag, an optional token and
 * the next due time.
 */
namespace BrinoRex.DeployCenter.Domain;

public class PipelineTrigger
{
    public Guid Id { get; set; }
    public Guid PipelineId { get; set; }
    public TriggerKind Kind { get; set; }
    public bool IsEnabled { get; set; }
    public string? Token { get; set; }
    public DateTimeOffset? NextDueAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
