/*
 * Holds an app in a store account, known there by ExternalAppId, with its discovered test channels
 * and last update time.
 */
namespace BrinoRex.DeployCenter.Domain;

public class StoreApp
{
    public Guid Id { get; set; }
    public Guid StoreAccountId { get; set; }
    public string ExternalAppId { get; set; } = string.Empty;
    public List<StoreTestChannelOption> DiscoveredTestChannels { get; set; } = new();
    public DateTimeOffset UpdatedAt { get; set; }
}
