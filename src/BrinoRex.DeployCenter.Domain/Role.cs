/*
 * Holds a named role with its links to users.
 */
namespace BrinoRex.DeployCenter.Domain;

public class Role
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public List<UserRole> UserRoles { get; set; } = new();
}
