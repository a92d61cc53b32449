/*
 * Links one user to one role by ids, with optional navigations to both.
 */
namespace BrinoRex.DeployCenter.Domain;

public class UserRole
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public Guid RoleId { get; set; }
    public User? User { get; set; }
    public Role? Role { get; set; }
}
