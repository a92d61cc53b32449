/*
 * Keeps a project's environments: read by id, by project and environment key, or as a project's
 * list, and added, updated or deleted by id. The example host adds an environment before it stores
 * that environment's secrets.
 */
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Application;

public interface IProjectEnvironmentRepository
{
    Task<ProjectEnvironment?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<ProjectEnvironment?> GetByProjectAndKeyAsync(Guid projectId, string environmentKey, CancellationToken ct = default);
    Task<IReadOnlyList<ProjectEnvironment>> GetByProjectAsync(Guid projectId, CancellationToken ct = default);
    Task AddAsync(ProjectEnvironment environment, CancellationToken ct = default);
    Task UpdateAsync(ProjectEnvironment environment, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
