/*
 * Declares storage for step templates and their numbered versions, with lookup by id or key.
 */
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Application;

public interface IStepTemplateRepository
{
    Task<StepTemplate?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<StepTemplate?> GetByKeyAsync(string key, CancellationToken ct = default);
    Task<IReadOnlyList<StepTemplate>> GetAllAsync(CancellationToken ct = default);
    Task AddAsync(StepTemplate template, CancellationToken ct = default);
    Task<StepTemplateVersion?> GetVersionByIdAsync(Guid versionId, CancellationToken ct = default);
    Task<IReadOnlyList<StepTemplateVersion>> GetVersionsAsync(Guid templateId, CancellationToken ct = default);
    Task<StepTemplateVersion?> GetLatestVersionAsync(Guid templateId, CancellationToken ct = default);
    /// <summary>
    /// Takes a draft and returns a StepTemplateVersion, unlike AddAsync, which returns a plain
    /// Task; TemplateId and Version are fields of that type.
    /// </summary>
    Task<StepTemplateVersion> AddVersionAsync(Guid templateId, StepTemplateVersion versionDraft, CancellationToken ct = default);
}
