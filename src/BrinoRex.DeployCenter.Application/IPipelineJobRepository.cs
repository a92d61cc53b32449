/*
 * Declares storage for pipeline jobs and for replacing a pipeline's whole job graph or definition.
 */
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Application;

public interface IPipelineJobRepository
{
    Task<PipelineJob?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<PipelineJob>> GetByPipelineAsync(Guid pipelineId, CancellationToken ct = default);
    /// <summary>
    /// The Guid-to-Guid map is named for assigning steps to jobs, matching PipelineStep.JobId;
    /// deletedStepIds is optional and defaults to null.
    /// </summary>
    Task ReplaceGraphAsync(Guid pipelineId, IReadOnlyList<PipelineJob> jobs, IReadOnlyDictionary<Guid, Guid> stepJobAssignments, IReadOnlyCollection<Guid>? deletedStepIds = null, CancellationToken ct = default);
    Task ReplacePipelineDefinitionAsync(Guid pipelineId, IReadOnlyList<PipelineStep> steps, IReadOnlyList<PipelineJob> jobs, IReadOnlyDictionary<Guid, Guid> stepJobAssignments, CancellationToken ct = default);
}
