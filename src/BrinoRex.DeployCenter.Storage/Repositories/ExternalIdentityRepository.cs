/*
 * Reads and writes the external sign-in identities linked to users through EF Core, opening a
 * fresh context from the factory in every method so no context or tracked state is shared between
 * calls. Reads are untracked, adds and updates go through the change tracker, and deletion runs as
 * a direct database statement.
 */
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Storage.Repositories;

public sealed class ExternalIdentityRepository : IExternalIdentityRepository
{
    private readonly IDbContextFactory<DeployCenterDbContext> _factory;

    public ExternalIdentityRepository(IDbContextFactory<DeployCenterDbContext> factory) => _factory = factory;

    public async Task<IReadOnlyList<ExternalIdentity>> GetByUserIdAsync(Guid userId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Returns an empty list, not null, when the user has no linked identities.
        return await db.ExternalIdentities.AsNoTracking().Where(x => x.UserId == userId).ToListAsync(ct);
    }

    public async Task<ExternalIdentity?> GetByProviderSubjectAsync(string provider, string providerSubject, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Matches on the provider and provider-subject pair and returns null when no row matches;
        // the entity is detached, so edits to it persist only through UpdateAsync.
        return await db.ExternalIdentities.AsNoTracking().FirstOrDefaultAsync(x => x.Provider == provider && x.ProviderSubject == providerSubject, ct);
    }

    public async Task AddAsync(ExternalIdentity externalIdentity, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.ExternalIdentities.Add(externalIdentity);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(ExternalIdentity externalIdentity, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Update attaches the detached entity and marks it modified, so every column is written
        // from the passed object rather than only the changed ones.
        db.ExternalIdentities.Update(externalIdentity);
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Issues a single DELETE without loading the row; an unknown id deletes nothing and raises
        // no error.
        await db.ExternalIdentities.Where(x => x.Id == id).ExecuteDeleteAsync(ct);
    }
}
