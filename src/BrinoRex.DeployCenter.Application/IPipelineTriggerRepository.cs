/*
 * Finds pipeline triggers by id, by pipeline, by token or by due time, and adds, updates and
 * deletes them by id. The tests read webhook triggers back through their token and read schedules
 * through their NextDueAt.
 */
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Application;

public interface IPipelineTriggerRepository
{
    Task<PipelineTrigger?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<PipelineTrigger>> GetByPipelineAsync(Guid pipelineId, CancellationToken ct = default);
    Task<IReadOnlyList<PipelineTrigger>> GetAllAsync(CancellationToken ct = default);
    Task<PipelineTrigger?> GetByTokenAsync(string token, CancellationToken ct = default);
    /// <summary>
    /// As the tests use it, this returns only enabled Schedule triggers whose NextDueAt has passed,
    /// earliest first. Disabled triggers, webhooks, triggers due later and triggers with no
    /// NextDueAt are all left out.
    /// </summary>
    Task<IReadOnlyList<PipelineTrigger>> GetDueSchedulesAsync(DateTimeOffset now, CancellationToken ct = default);
    Task AddAsync(PipelineTrigger trigger, CancellationToken ct = default);
    Task UpdateAsync(PipelineTrigger trigger, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
