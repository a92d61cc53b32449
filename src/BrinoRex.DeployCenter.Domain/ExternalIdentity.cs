/*
 * Links a user to a subject at an outside provider, keyed by the provider and subject pair.
 */
namespace BrinoRex.DeployCenter.Domain;

public class ExternalIdentity
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string Provider { get; set; } = string.Empty;
    public string ProviderSubject { get; set; } = string.Empty;
}
