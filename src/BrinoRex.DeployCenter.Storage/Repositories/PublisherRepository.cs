/*
 * Stores and queries Publisher rows, each method opening its own short-lived context from the
 * factory and disposing it before returning. Reads use AsNoTracking, so results are detached
 * copies that later calls do not see unless they are saved. Lookups are by id, by ShortName or by
 * GroupId, and list results are ordered by ShortName.
 */
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Storage.Repositories;

public sealed class PublisherRepository : IPublisherRepository
{
    private readonly IDbContextFactory<DeployCenterDbContext> _factory;

    public PublisherRepository(IDbContextFactory<DeployCenterDbContext> factory) => _factory = factory;

    public async Task<Publisher?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.Publishers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    public async Task<Publisher?> GetByShortNameAsync(string shortName, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Returns null when nothing matches; if several rows share a ShortName, the one returned
        // is not defined because the query has no ordering.
        return await db.Publishers.AsNoTracking().FirstOrDefaultAsync(x => x.ShortName == shortName, ct);
    }

    public async Task<IReadOnlyList<Publisher>> GetByGroupIdAsync(Guid groupId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // An unknown or empty group yields an empty list, not null.
        return await db.Publishers.AsNoTracking().Where(x => x.GroupId == groupId).OrderBy(x => x.ShortName).ToListAsync(ct);
    }

    public async Task<IReadOnlyList<Publisher>> GetAllAsync(CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.Publishers.AsNoTracking().OrderBy(x => x.ShortName).ToListAsync(ct);
    }

    public async Task AddAsync(Publisher publisher, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.Publishers.Add(publisher);
        // Add inserts the publisher on SaveChangesAsync; a duplicate primary key surfaces as
        // DbUpdateException.
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(Publisher publisher, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.Publishers.Update(publisher);
        // Every mapped column is overwritten from the passed object; a stale copy therefore
        // replaces newer values, and a missing row makes SaveChangesAsync throw
        // DbUpdateConcurrencyException.
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Set-based delete executed at once, outside the change tracker; related rows are affected
        // only by the database's own foreign-key rules.
        await db.Publishers.Where(x => x.Id == id).ExecuteDeleteAsync(ct);
    }
}
