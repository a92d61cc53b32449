/*
 * Declares storage for publishers, found by id, by short name, by group or as a full list.
 */
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Application;

public interface IPublisherRepository
{
    Task<Publisher?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<Publisher?> GetByShortNameAsync(string shortName, CancellationToken ct = default);
    /// <summary>
    /// The group id corresponds to Publisher.GroupId, which is nullable.
    /// </summary>
    Task<IReadOnlyList<Publisher>> GetByGroupIdAsync(Guid groupId, CancellationToken ct = default);
    Task<IReadOnlyList<Publisher>> GetAllAsync(CancellationToken ct = default);
    Task AddAsync(Publisher publisher, CancellationToken ct = default);
    Task UpdateAsync(Publisher publisher, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
