/*
 * Holds a store account with the ids of the projects allowed to use it.
 */
namespace BrinoRex.DeployCenter.Domain;

public class StoreAccount
{
    public Guid Id { get; set; }
    public List<Guid> AllowedProjectIds { get; set; } = new();
    public DateTimeOffset UpdatedAt { get; set; }
}
