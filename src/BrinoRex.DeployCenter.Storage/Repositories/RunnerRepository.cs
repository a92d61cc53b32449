/*
 * Stores and reads runner records with EF Core, creating a fresh context from the injected factory
 * inside every method and disposing it before returning, so calls share no tracked state. Lookups
 * use no-tracking queries and return detached entities, or null when nothing matches. Inserts and
 * full updates go through the change tracker. Deletion, last-seen touches and heartbeats each run
 * as a single set-based SQL statement that never loads the row.
 */
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Storage.Repositories;

/// <summary>Pg-реализация репозитория runner'ов. Сервис создаёт <see cref="DeployCenterDbContext"/> на каждый вызов.</summary>
public sealed class RunnerRepository : IRunnerRepository
{
    private readonly IDbContextFactory<DeployCenterDbContext> _factory;

    public RunnerRepository(IDbContextFactory<DeployCenterDbContext> factory) => _factory = factory;

    public async Task<Runner?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.Runners.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    public async Task<Runner?> GetByNameAsync(string name, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.Runners.AsNoTracking().FirstOrDefaultAsync(x => x.Name == name, ct);
    }

    public async Task<Runner?> GetByTokenHashAsync(string tokenHash, CancellationToken ct = default)
    {
        // A null or empty hash returns null before a context is opened, so no query runs for a
        // missing token.
        if (string.IsNullOrEmpty(tokenHash)) return null;
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.Runners.AsNoTracking().FirstOrDefaultAsync(x => x.TokenHash == tokenHash, ct);
    }

    public async Task<IReadOnlyList<Runner>> GetAllAsync(CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Sorted by name so callers get a stable order; an empty table yields an empty list.
        return await db.Runners.AsNoTracking().OrderBy(x => x.Name).ToListAsync(ct);
    }

    public async Task AddAsync(Runner runner, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.Runners.Add(runner);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(Runner runner, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Update marks every property as modified, so the whole row is overwritten with the values
        // on the passed object, including ones the caller did not change.
        db.Runners.Update(runner);
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Runs one DELETE; an id with no row deletes nothing and throws nothing.
        await db.Runners.Where(x => x.Id == id).ExecuteDeleteAsync(ct);
    }

    public async Task TouchLastSeenAsync(Guid id, DateTimeOffset when, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Writes only LastSeenAt without reading the row, so other columns changed concurrently
        // are not overwritten; an unknown id silently updates zero rows.
        await db.Runners.Where(x => x.Id == id)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.LastSeenAt, when), ct);
    }

    public async Task UpdateHeartbeatAsync(Guid id, DateTimeOffset when, string? performanceJson, string? capabilitiesJson, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var query = db.Runners.Where(x => x.Id == id);

        // capabilities обновляем только когда агент прислал их в heartbeat; иначе сохраняем как есть
        if (capabilitiesJson is null)
        {
            // PerformanceJson is written even when null, which clears the stored value, while
            // CapabilitiesJson keeps its column: passing (null, null) keeps the stored
            // capabilities but empties performance.
            await query.ExecuteUpdateAsync(setters => setters
                .SetProperty(x => x.LastSeenAt, when)
                .SetProperty(x => x.PerformanceJson, performanceJson), ct);
        }
        else
        {
            await query.ExecuteUpdateAsync(setters => setters
                .SetProperty(x => x.LastSeenAt, when)
                .SetProperty(x => x.PerformanceJson, performanceJson)
                .SetProperty(x => x.CapabilitiesJson, capabilitiesJson), ct);
        }
    }
}
