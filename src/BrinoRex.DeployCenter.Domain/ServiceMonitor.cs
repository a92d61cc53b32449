/*
 * Holds a monitor with an enable flag and the time it was last updated.
 */
namespace BrinoRex.DeployCenter.Domain;

public class ServiceMonitor
{
    public Guid Id { get; set; }
    public bool IsEnabled { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
