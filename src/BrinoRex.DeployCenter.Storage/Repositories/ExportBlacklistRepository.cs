/*
 * Manages per-publisher export blacklist entries, each a path pattern with an active flag. Queries
 * return detached rows; GetByPublisherAsync and GetActivePathsByPublisherAsync filter on IsActive,
 * while GetAllByPublisherAsync also includes inactive entries. Single-entry writes stamp their
 * timestamps before saving through a fresh context. ReplacePublisherBlacklistAsync swaps a
 * publisher's whole list inside one transaction.
 */
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Storage.Repositories;

public sealed class ExportBlacklistRepository : IExportBlacklistRepository
{
    private readonly IDbContextFactory<DeployCenterDbContext> _factory;

    public ExportBlacklistRepository(IDbContextFactory<DeployCenterDbContext> factory)
    {
        _factory = factory;
    }

    public async Task<ExportBlacklist?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.ExportBlacklists.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    public async Task<IReadOnlyList<ExportBlacklist>> GetByPublisherAsync(Guid publisherId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.ExportBlacklists.AsNoTracking()
            .Where(x => x.PublisherId == publisherId && x.IsActive)
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<ExportBlacklist>> GetAllByPublisherAsync(Guid publisherId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.ExportBlacklists.AsNoTracking()
            .Where(x => x.PublisherId == publisherId)
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<string>> GetActivePathsByPublisherAsync(Guid publisherId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Projects to the pattern strings alone, so no entity is built.
        return await db.ExportBlacklists.AsNoTracking()
            .Where(x => x.PublisherId == publisherId && x.IsActive)
            .Select(x => x.PathPattern)
            .ToListAsync(ct);
    }

    public async Task AddAsync(ExportBlacklist blacklist, CancellationToken ct = default)
    {
        // A CreatedAt left at its default is filled in, while one set by the caller is kept.
        // UpdatedAt reads the clock separately, so the two values can differ slightly.
        if (blacklist.CreatedAt == default)
            blacklist.CreatedAt = DateTimeOffset.UtcNow;
        blacklist.UpdatedAt = DateTimeOffset.UtcNow;
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.ExportBlacklists.Add(blacklist);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(ExportBlacklist blacklist, CancellationToken ct = default)
    {
        blacklist.UpdatedAt = DateTimeOffset.UtcNow;
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Every column is written from the passed entity, IsActive included, so a partly filled
        // object overwrites stored values.
        db.ExportBlacklists.Update(blacklist);
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // A set-based delete; an unknown id deletes nothing and does not throw.
        await db.ExportBlacklists
            .Where(x => x.Id == id)
            .ExecuteDeleteAsync(ct);
    }

    public async Task DeleteByPublisherAsync(Guid publisherId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        await db.ExportBlacklists
            .Where(x => x.PublisherId == publisherId)
            .ExecuteDeleteAsync(ct);
    }

    public async Task ReplacePublisherBlacklistAsync(Guid publisherId, IReadOnlyList<string> paths, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // The delete and the insert share this transaction. If anything throws before CommitAsync,
        // disposing the uncommitted transaction rolls back the delete and the old list stays in
        // place.
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // Clears every entry for the publisher, inactive ones included, so the new list replaces
        // the old one completely.
        await db.ExportBlacklists
            .Where(x => x.PublisherId == publisherId)
            .ExecuteDeleteAsync(ct);

        var now = DateTimeOffset.UtcNow;
        // Null or blank paths are skipped. Each kept path is trimmed and its backslashes become
        // forward slashes, so ' logs\tmp ' is stored as 'logs/tmp'. Duplicate paths are not
        // merged.
        var entries = paths
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(path => new ExportBlacklist
            {
                Id = Guid.NewGuid(),
                PublisherId = publisherId,
                PathPattern = path.Trim().Replace('\\', '/'),
                IsActive = true,
                CreatedAt = now,
                UpdatedAt = now
            })
            .ToList();

        // With no usable paths, the commit leaves the publisher with an empty blacklist.
        if (entries.Count > 0)
        {
            db.ExportBlacklists.AddRange(entries);
            await db.SaveChangesAsync(ct);
        }

        await tx.CommitAsync(ct);
    }
}
