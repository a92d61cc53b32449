/*
 * Declares storage for pipelines, found by id, by key or as one project's list, with add, update
 * and delete.
 */
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Application;

public interface IPipelineRepository
{
    Task<Pipeline?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<Pipeline?> GetByKeyAsync(string key, CancellationToken ct = default);
    Task<IReadOnlyList<Pipeline>> GetByProjectAsync(Guid projectId, CancellationToken ct = default);
    Task AddAsync(Pipeline pipeline, CancellationToken ct = default);
    Task UpdateAsync(Pipeline pipeline, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
