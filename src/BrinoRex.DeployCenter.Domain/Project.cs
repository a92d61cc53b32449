/*
 * Holds a project by key, with its environment and pipeline lists, both starting empty.
 */
namespace BrinoRex.DeployCenter.Domain;

public class Project
{
    public Guid Id { get; set; }
    public string Key { get; set; } = string.Empty;
    public List<ProjectEnvironment> Environments { get; set; } = new();
    public List<Pipeline> Pipelines { get; set; } = new();
}
