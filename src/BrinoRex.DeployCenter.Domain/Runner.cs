/*
 * Holds a registered runner, with Role defaulting to execution; runners are looked up by
 * TokenHash, not by a plain token.
 */
namespace BrinoRex.DeployCenter.Domain;

public class Runner
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Role { get; set; } = "execution";
    public string TokenHash { get; set; } = string.Empty;
    public string CapabilitiesJson { get; set; } = string.Empty;
    public string? PerformanceJson { get; set; }
    public DateTimeOffset LastSeenAt { get; set; }
}
