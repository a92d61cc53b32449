/*
 * Declares storage for pipeline steps, one at a time or per pipeline.
 */
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Application;

public interface IPipelineStepRepository
{
    Task<PipelineStep?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<PipelineStep>> GetByPipelineAsync(Guid pipelineId, CancellationToken ct = default);
    /// <summary>
    /// The example prints the result of this ordered variant as the steps' Order values.
    /// </summary>
    Task<IReadOnlyList<PipelineStep>> GetOrderedByPipelineAsync(Guid pipelineId, CancellationToken ct = default);
    Task AddAsync(PipelineStep step, CancellationToken ct = default);
    Task UpdateAsync(PipelineStep step, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Receives one pipeline's whole step list along with its id; the example passes two steps with
    /// Order 1 and 2 and no PipelineId.
    /// </summary>
    Task ReplaceForPipelineAsync(Guid pipelineId, IReadOnlyList<PipelineStep> steps, CancellationToken ct = default);
}
