namespace BrinoRex.DeployCenter.Application;

/// <summary>Decrypts stored secrets. The host application supplies the implementation.</summary>
public interface ISecretCipher
{
    string Unprotect(string cipherText);
}
