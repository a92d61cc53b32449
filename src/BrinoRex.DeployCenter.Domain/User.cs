/*
 * Describes a user by id, username and email, with role links in UserRoles, empty by default.
 */
namespace BrinoRex.DeployCenter.Domain;

public class User
{
    public Guid Id { get; set; }
    public string Username { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public List<UserRole> UserRoles { get; set; } = new();
}
