/*
 * Holds an ordered step of a pipeline; its nullable JobId leaves room for a step with no job.
 */
namespace BrinoRex.DeployCenter.Domain;

public class PipelineStep
{
    public Guid Id { get; set; }
    public Guid PipelineId { get; set; }
    public int Order { get; set; }
    public Guid? JobId { get; set; }
    public Pipeline? Pipeline { get; set; }
}
