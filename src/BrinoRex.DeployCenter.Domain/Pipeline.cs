/*
 * Holds a project's pipeline, addressed by Key, with an optional target environment and its steps.
 */
namespace BrinoRex.DeployCenter.Domain;

public class Pipeline
{
    public Guid Id { get; set; }
    public Guid ProjectId { get; set; }
    public string Key { get; set; } = string.Empty;
    public Project? Project { get; set; }
    public ProjectEnvironment? TargetEnvironment { get; set; }
    public List<PipelineStep> Steps { get; set; } = new();
}
