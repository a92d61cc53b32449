/*
 * Persists per-environment secrets, identified by environment id plus name and holding their value
 * as CipherText. Lookups and lists return detached rows. The upsert and both deletes issue
 * set-based statements straight to the database, bypassing change tracking, and each call uses its
 * own context from the factory.
 */
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Storage.Repositories;

public sealed class EnvironmentSecretRepository : IEnvironmentSecretRepository
{
    private readonly IDbContextFactory<DeployCenterDbContext> _factory;

    public EnvironmentSecretRepository(IDbContextFactory<DeployCenterDbContext> factory)
    {
        _factory = factory;
    }

    public async Task<IReadOnlyList<EnvironmentSecret>> GetByEnvironmentAsync(Guid environmentId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Sorted by Name; an environment with no secrets gives an empty list.
        return await db.EnvironmentSecrets
            .AsNoTracking()
            .Where(x => x.ProjectEnvironmentId == environmentId)
            .OrderBy(x => x.Name)
            .ToListAsync(ct);
    }

    public async Task<EnvironmentSecret?> GetByEnvironmentAndNameAsync(Guid environmentId, string name, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.EnvironmentSecrets
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.ProjectEnvironmentId == environmentId && x.Name == name, ct);
    }

    public async Task UpsertAsync(EnvironmentSecret secret, CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        await using var db = await _factory.CreateDbContextAsync(ct);
        // A direct UPDATE on matching rows that returns the row count. Only CipherText and
        // UpdatedAt change, so the Id, CreatedAt and any other values on the passed secret are
        // ignored when a row exists.
        var updated = await db.EnvironmentSecrets
            .Where(x => x.ProjectEnvironmentId == secret.ProjectEnvironmentId && x.Name == secret.Name)
            .ExecuteUpdateAsync(s => s
                .SetProperty(x => x.CipherText, secret.CipherText)
                .SetProperty(x => x.UpdatedAt, now),
                ct);

        // No row matched, so the secret is inserted instead. The caller's object gets the same
        // time for CreatedAt and UpdatedAt, and keeps its Id unless that Id is empty.
        if (updated == 0)
        {
            if (secret.Id == Guid.Empty) secret.Id = Guid.NewGuid();
            secret.CreatedAt = now;
            secret.UpdatedAt = now;
            db.EnvironmentSecrets.Add(secret);
            await db.SaveChangesAsync(ct);
        }
    }

    public async Task DeleteAsync(Guid environmentId, string name, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Removes the row without loading it first; a missing name deletes nothing and does not
        // throw.
        await db.EnvironmentSecrets
            .Where(x => x.ProjectEnvironmentId == environmentId && x.Name == name)
            .ExecuteDeleteAsync(ct);
    }

    public async Task DeleteByEnvironmentAsync(Guid environmentId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        await db.EnvironmentSecrets
            .Where(x => x.ProjectEnvironmentId == environmentId)
            .ExecuteDeleteAsync(ct);
    }
}
