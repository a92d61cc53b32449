/*
 * Holds a keyed, ordered job of a pipeline; steps point to it through PipelineStep.JobId.
 */
namespace BrinoRex.DeployCenter.Domain;

public class PipelineJob
{
    public Guid Id { get; set; }
    public Guid PipelineId { get; set; }
    public string Key { get; set; } = string.Empty;
    public int Order { get; set; }
    public Pipeline? Pipeline { get; set; }
}
