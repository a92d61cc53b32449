/*
 * Holds a named secret of one environment as CipherText, which ISecretCipher.Unprotect turns back
 * into the value.
 */
namespace BrinoRex.DeployCenter.Domain;

public class EnvironmentSecret
{
    public Guid Id { get; set; }
    public Guid ProjectEnvironmentId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string CipherText { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
