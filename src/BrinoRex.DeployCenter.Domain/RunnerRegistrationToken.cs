/*
 * Holds a registration token by hash; ConsumedByRunnerId is nullable and names the runner that
 * used it.
 */
namespace BrinoRex.DeployCenter.Domain;

public class RunnerRegistrationToken
{
    public Guid Id { get; set; }
    public string Role { get; set; } = "execution";
    public string TokenHash { get; set; } = string.Empty;
    public Guid? ConsumedByRunnerId { get; set; }
}
