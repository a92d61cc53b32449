namespace BrinoRex.DeployCenter.Domain;

/// <summary>A test channel that the store reported for an app.</summary>
public sealed record StoreTestChannelOption(string Id, string Name);
