/*
 * Holds the credentials row tied to one store account by StoreAccountId.
 */
namespace BrinoRex.DeployCenter.Domain;

public class StoreAccountCredentials
{
    public Guid Id { get; set; }
    public Guid StoreAccountId { get; set; }
}
