/*
 * Reads and writes step-execution rows, each call on its own context from the factory. Reads
 * return detached entities. AddAsync and UpdateAsync persist a caller-held entity at once with a
 * single SaveChanges. The two status queries return steps in one state that also have a start time
 * recorded.
 */
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Storage.Repositories;

public sealed class DeploymentStepExecutionRepository : IDeploymentStepExecutionRepository
{
    private readonly IDbContextFactory<DeployCenterDbContext> _factory;

    public DeploymentStepExecutionRepository(IDbContextFactory<DeployCenterDbContext> factory)
    {
        _factory = factory;
    }

    public async Task<DeploymentStepExecution?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.DeploymentStepExecutions.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    public async Task<IReadOnlyList<DeploymentStepExecution>> GetByDeploymentAsync(Guid deploymentExecutionId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Rows are sorted ascending by Order; an unknown deployment yields an empty list.
        return await db.DeploymentStepExecutions.AsNoTracking()
            .Where(x => x.DeploymentExecutionId == deploymentExecutionId)
            .OrderBy(x => x.Order)
            .ToListAsync(ct);
    }

    public async Task AddAsync(DeploymentStepExecution stepExecution, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        db.DeploymentStepExecutions.Add(stepExecution);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(DeploymentStepExecution stepExecution, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Update attaches the passed entity and marks every property modified, so the caller must
        // supply a fully populated step; any field left at its default overwrites the stored
        // value.
        db.DeploymentStepExecutions.Update(stepExecution);
        await db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<DeploymentStepExecution>> GetRunningAsync(CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Steps flagged Running but with no StartedAt are left out, and the list has no defined
        // order.
        return await db.DeploymentStepExecutions.AsNoTracking()
            .Where(x => x.Status == DeploymentStepStatus.Running && x.StartedAt != null)
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<DeploymentStepExecution>> GetWaitingApprovalAsync(CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Uses the same filter as GetRunningAsync, but for steps waiting on approval.
        return await db.DeploymentStepExecutions.AsNoTracking()
            .Where(x => x.Status == DeploymentStepStatus.WaitingApproval && x.StartedAt != null)
            .ToListAsync(ct);
    }
}
