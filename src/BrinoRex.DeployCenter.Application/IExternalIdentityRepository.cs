/*
 * Declares storage that links users to identities at outside providers. An identity is found by
 * the pair of provider and subject, and a user can hold several of them.
 */
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Application;

public interface IExternalIdentityRepository
{
    Task<IReadOnlyList<ExternalIdentity>> GetByUserIdAsync(Guid userId, CancellationToken ct = default);
    Task<ExternalIdentity?> GetByProviderSubjectAsync(string provider, string providerSubject, CancellationToken ct = default);
    Task AddAsync(ExternalIdentity externalIdentity, CancellationToken ct = default);
    Task UpdateAsync(ExternalIdentity externalIdentity, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
