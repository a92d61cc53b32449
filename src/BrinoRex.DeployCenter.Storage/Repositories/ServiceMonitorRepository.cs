/*
 * Persists service monitor definitions with EF Core, opening and disposing a context per call so
 * no tracked entities outlive a method. Reads are no-tracking, with a filtered variant that
 * returns only enabled monitors. Writes attach the passed entity, and deletion runs as one
 * set-based statement.
 */
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Storage.Repositories;

/// <summary>Pg-реализация репозитория service monitor'ов. Сервис создаёт <see cref="DeployCenterDbContext"/> на каждый вызов.</summary>
public sealed class ServiceMonitorRepository : IServiceMonitorRepository
{
    private readonly IDbContextFactory<DeployCenterDbContext> _factory;

    public ServiceMonitorRepository(IDbContextFactory<DeployCenterDbContext> factory) => _factory = factory;

    public async Task<ServiceMonitor?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.ServiceMonitors.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    public async Task<IReadOnlyList<ServiceMonitor>> GetAllAsync(CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.ServiceMonitors.AsNoTracking().ToListAsync(ct);
    }

    public async Task<IReadOnlyList<ServiceMonitor>> GetEnabledAsync(CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // The IsEnabled filter runs in the database, so disabled monitors are never loaded; no
        // enabled rows gives an empty list.
        return await db.ServiceMonitors.AsNoTracking().Where(x => x.IsEnabled).ToListAsync(ct);
    }

    public async Task AddAsync(ServiceMonitor monitor, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.ServiceMonitors.Add(monitor);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(ServiceMonitor monitor, CancellationToken ct = default)
    {
        // The timestamp is set on the caller's object before saving, so the caller sees the new
        // UpdatedAt even if the save later fails.
        monitor.UpdatedAt = DateTimeOffset.UtcNow;
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.ServiceMonitors.Update(monitor);
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Deletes by id in one statement; a missing id affects no rows and does not throw.
        await db.ServiceMonitors.Where(x => x.Id == id).ExecuteDeleteAsync(ct);
    }
}
