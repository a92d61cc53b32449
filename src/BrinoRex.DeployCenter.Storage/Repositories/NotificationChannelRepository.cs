/*
 * Stores notification channels per project and records the outcome of each channel's latest
 * delivery attempt. Each method opens its own context from the factory and disposes it on return,
 * so entities handed out are detached and must be passed back to UpdateAsync to persist edits.
 * Delivery results are written by a direct column update instead, which avoids loading the channel
 * and leaves its other columns untouched.
 */
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Storage.Repositories;

public sealed class NotificationChannelRepository : INotificationChannelRepository
{
    private readonly IDbContextFactory<DeployCenterDbContext> _factory;

    public NotificationChannelRepository(IDbContextFactory<DeployCenterDbContext> factory) => _factory = factory;

    public async Task<NotificationChannel?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.NotificationChannels.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    public async Task<NotificationChannel?> GetByProjectAndNameAsync(Guid projectId, string name, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Returns the first channel of the project with this name, or null when there is none.
        return await db.NotificationChannels.AsNoTracking().FirstOrDefaultAsync(x => x.ProjectId == projectId && x.Name == name, ct);
    }

    public async Task<IReadOnlyList<NotificationChannel>> GetAllAsync(CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Covers every project and includes disabled channels, sorted by name.
        return await db.NotificationChannels.AsNoTracking().OrderBy(x => x.Name).ToListAsync(ct);
    }

    public async Task<IReadOnlyList<NotificationChannel>> GetEnabledByProjectAsync(Guid projectId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Only enabled channels of the given project, sorted by name; empty when none qualify.
        return await db.NotificationChannels.AsNoTracking().Where(x => x.IsEnabled && x.ProjectId == projectId).OrderBy(x => x.Name).ToListAsync(ct);
    }

    public async Task AddAsync(NotificationChannel channel, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.NotificationChannels.Add(channel);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(NotificationChannel channel, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Every column is written from the passed entity, including the last-delivery fields as
        // they stood when that object was loaded.
        db.NotificationChannels.Update(channel);
        await db.SaveChangesAsync(ct);
    }

    public async Task RecordDeliveryAsync(Guid id, DateTimeOffset attemptedAt, bool success, string receiptJson, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Sets the three last-delivery columns in one UPDATE statement without loading the row; an
        // unknown id updates nothing.
        await db.NotificationChannels.Where(x => x.Id == id).ExecuteUpdateAsync(setters => setters
            .SetProperty(x => x.LastDeliveryAt, attemptedAt)
            .SetProperty(x => x.LastDeliverySuccess, success)
            .SetProperty(x => x.LastDeliveryReceiptJson, receiptJson), ct);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Deletes by id directly in the database; a missing id is not an error.
        await db.NotificationChannels.Where(x => x.Id == id).ExecuteDeleteAsync(ct);
    }
}
