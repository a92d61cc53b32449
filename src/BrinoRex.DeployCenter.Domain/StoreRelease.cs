/*
 * Records one release of a store app by an external release id, plus its update time.
 */
namespace BrinoRex.DeployCenter.Domain;

public class StoreRelease
{
    public Guid Id { get; set; }
    public Guid StoreAppId { get; set; }
    public string ExternalReleaseId { get; set; } = string.Empty;
    public DateTimeOffset UpdatedAt { get; set; }
}
