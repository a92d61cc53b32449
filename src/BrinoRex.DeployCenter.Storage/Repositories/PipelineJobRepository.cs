/*
 * Saves a pipeline's jobs and the assignment of its steps to those jobs, either as a job graph
 * over the existing steps or as a full definition that also replaces the steps. Both replace
 * methods work inside one transaction on a single context, mixing bulk statements, which run at
 * once, with tracked job changes that are sent only at SaveChangesAsync. If anything throws, the
 * transaction is disposed uncommitted and all of its work is rolled back.
 */
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Storage.Repositories;

public sealed class PipelineJobRepository : IPipelineJobRepository
{
    private readonly IDbContextFactory<DeployCenterDbContext> _factory;

    public PipelineJobRepository(IDbContextFactory<DeployCenterDbContext> factory) => _factory = factory;

    public async Task<PipelineJob?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.PipelineJobs.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
    }

    public async Task<IReadOnlyList<PipelineJob>> GetByPipelineAsync(Guid pipelineId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Jobs come back sorted by their Order value.
        return await db.PipelineJobs.AsNoTracking().Where(x => x.PipelineId == pipelineId).OrderBy(x => x.Order).ToListAsync(ct);
    }

    public async Task ReplaceGraphAsync(Guid pipelineId, IReadOnlyList<PipelineJob> jobs, IReadOnlyDictionary<Guid, Guid> stepJobAssignments, IReadOnlyCollection<Guid>? deletedStepIds = null, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        await using var transaction = await db.Database.BeginTransactionAsync(ct);
        // A null or empty deletedStepIds skips the step delete; the pipeline id in the filter
        // keeps ids belonging to other pipelines from being removed.
        if (deletedStepIds is { Count: > 0 })
        {
            await db.PipelineSteps.Where(step => step.PipelineId == pipelineId && deletedStepIds.Contains(step.Id)).ExecuteDeleteAsync(ct);
        }
        // Stored jobs whose ids are missing from this set are removed; for example, incoming {A,
        // B} against stored {A, C} removes C, updates A and inserts B.
        var incomingIds = jobs.Select(j => j.Id).ToHashSet();
        // Delete existing jobs not included
        var existing = await db.PipelineJobs.Where(x => x.PipelineId == pipelineId).ToListAsync(ct);
        foreach (var old in existing.Where(x => !incomingIds.Contains(x.Id)))
        {
            db.PipelineJobs.Remove(old);
        }
        var existingMap = existing.ToDictionary(x => x.Id);
        // Upsert
        foreach (var job in jobs)
        {
            // Overwrites PipelineId on the caller's job objects, so each job lands on this
            // pipeline whatever value it carried.
            job.PipelineId = pipelineId;
            if (existingMap.TryGetValue(job.Id, out var tracked))
            {
                // Copies the incoming values onto the already tracked row; the passed job object
                // itself stays unattached.
                db.Entry(tracked).CurrentValues.SetValues(job);
            }
            else
            {
                db.PipelineJobs.Add(job);
            }
        }
        // Assign steps via JobId update
        foreach (var (stepId, jobId) in stepJobAssignments)
        {
            // Each assignment is its own UPDATE, executed at once, before the job removals and
            // inserts above are saved; a pair naming a step of another pipeline changes nothing.
            await db.PipelineSteps.Where(s => s.Id == stepId && s.PipelineId == pipelineId)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.JobId, jobId), ct);
        }

        // Flushes the job deletes, updates and inserts, then commits them together with the step
        // statements already run in this transaction.
        await db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
    }

    public async Task ReplacePipelineDefinitionAsync(Guid pipelineId, IReadOnlyList<PipelineStep> steps, IReadOnlyList<PipelineJob> jobs, IReadOnlyDictionary<Guid, Guid> stepJobAssignments, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        await using var transaction = await db.Database.BeginTransactionAsync(ct);
        // Deletes every existing step of the pipeline, then inserts the incoming steps with JobId
        // cleared and saves them, so the steps exist before the jobs are reconciled.
        await db.PipelineSteps.Where(x => x.PipelineId == pipelineId).ExecuteDeleteAsync(ct);
        foreach (var step in steps)
        {
            step.PipelineId = pipelineId;
            step.JobId = null;
            db.PipelineSteps.Add(step);
        }
        await db.SaveChangesAsync(ct);

        var incomingIds = jobs.Select(j => j.Id).ToHashSet();
        var existing = await db.PipelineJobs.Where(x => x.PipelineId == pipelineId).ToListAsync(ct);
        foreach (var old in existing.Where(x => !incomingIds.Contains(x.Id)))
        {
            db.PipelineJobs.Remove(old);
        }
        var existingMap = existing.ToDictionary(x => x.Id);
        foreach (var job in jobs)
        {
            job.PipelineId = pipelineId;
            if (existingMap.TryGetValue(job.Id, out var tracked))
            {
                db.Entry(tracked).CurrentValues.SetValues(job);
            }
            else
            {
                db.PipelineJobs.Add(job);
            }
        }
        // Jobs are saved before the assignments run, so jobs inserted in this call are already in
        // the database when steps are pointed at them.
        await db.SaveChangesAsync(ct);

        foreach (var (stepId, jobId) in stepJobAssignments)
        {
            await db.PipelineSteps.Where(s => s.Id == stepId && s.PipelineId == pipelineId)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.JobId, jobId), ct);
        }
        await db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
    }
}
