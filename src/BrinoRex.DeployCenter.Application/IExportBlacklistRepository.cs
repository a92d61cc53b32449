/*
 * Declares storage for a publisher's export blacklist entries, each a path pattern with an active
 * flag.
 */
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Application;

public interface IExportBlacklistRepository
{
    Task<ExportBlacklist?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<ExportBlacklist>> GetByPublisherAsync(Guid publisherId, CancellationToken ct = default);
    Task<IReadOnlyList<ExportBlacklist>> GetAllByPublisherAsync(Guid publisherId, CancellationToken ct = default);
    /// <summary>
    /// Returns plain path strings rather than ExportBlacklist rows.
    /// </summary>
    Task<IReadOnlyList<string>> GetActivePathsByPublisherAsync(Guid publisherId, CancellationToken ct = default);
    Task AddAsync(ExportBlacklist blacklist, CancellationToken ct = default);
    Task UpdateAsync(ExportBlacklist blacklist, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
    Task DeleteByPublisherAsync(Guid publisherId, CancellationToken ct = default);
    /// <summary>
    /// Takes the complete list of paths for one publisher in a single call, alongside the
    /// single-row Add, Update and Delete.
    /// </summary>
    Task ReplacePublisherBlacklistAsync(Guid publisherId, IReadOnlyList<string> paths, CancellationToken ct = default);
}
