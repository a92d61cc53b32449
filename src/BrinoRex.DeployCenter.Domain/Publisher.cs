/*
 * Holds a publisher by short name, optionally in a group.
 */
namespace BrinoRex.DeployCenter.Domain;

public class Publisher
{
    public Guid Id { get; set; }
    public string ShortName { get; set; } = string.Empty;
    public Guid? GroupId { get; set; }
}
