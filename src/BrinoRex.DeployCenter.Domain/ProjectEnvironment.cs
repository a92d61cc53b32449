/*
 * Holds an environment of one project, named by EnvironmentKey, such as production in the example.
 */
namespace BrinoRex.DeployCenter.Domain;

public class ProjectEnvironment
{
    public Guid Id { get; set; }
    public Guid ProjectId { get; set; }
    public string EnvironmentKey { get; set; } = string.Empty;
    public Project? Project { get; set; }
}
