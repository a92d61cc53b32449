/*
 * Checks execution, step, job and release-state storage against the class's shared database. The
 * Execution helper dates each execution a given number of minutes before the shared Now, which
 * fixes the order by age within a test. Jobs go through claim, lease renewal, completion,
 * expired-lease release and versioned update. Most of these calls carry a runner id, and the calls
 * with a different runner's id fail.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace BrinoRex.DeployCenter.Storage.Tests;

public sealed class ExecutionTests : IClassFixture<StorageDatabase<ExecutionTests>>
{
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;
    private readonly StorageDatabase<ExecutionTests> _database;

    public ExecutionTests(StorageDatabase<ExecutionTests> database) => _database = database;

    /// <summary>
    /// Example: minutesAgo 3 gives CreatedAt = Now − 3 minutes. The status defaults to Pending.
    /// </summary>
    private static DeploymentExecution Execution(Guid pipelineId, int minutesAgo, DeploymentExecutionStatus status = DeploymentExecutionStatus.Pending) =>
        new() { Id = Guid.NewGuid(), PipelineId = pipelineId, Status = status, CreatedAt = Now.AddMinutes(-minutesAgo) };

    [Fact]
    public async Task Executions_are_found_by_key_ref_chain_and_status()
    {
        var executions = _database.Get<IDeploymentExecutionRepository>();
        var pipelineId = Guid.NewGuid();
        // Root is the oldest and failed, retry points back to root and is queued, and next is the
        // newest and pending.
        var root = Execution(pipelineId, 3, DeploymentExecutionStatus.Failed);
        root.TriggerRef = "refs/heads/main";
        root.TriggerIdempotencyKey = "push-1";
        var retry = Execution(pipelineId, 2, DeploymentExecutionStatus.Queued);
        retry.RootExecutionId = root.Id;
        retry.TriggerRef = "refs/heads/main";
        var next = Execution(pipelineId, 1);
        foreach (var execution in new[] { root, retry, next })
            await executions.AddAsync(execution);

        // The idempotency key is looked up within one pipeline.
        Assert.Equal(root.Id, (await executions.GetByIdempotencyKeyAsync(pipelineId, "push-1"))?.Id);
        // Root and retry share the ref, and the newer of the two, retry, is returned.
        Assert.Equal(retry.Id, (await executions.GetByPipelineAndTriggerRefAsync(pipelineId, "refs/heads/main"))?.Id);
        // The chain holds the root itself and the execution pointing at it, newest first.
        Assert.Equal(new[] { retry.Id, root.Id }, (await executions.GetChainByRootIdAsync(root.Id)).Select(x => x.Id));
        // A count of 2 keeps the two newest: next, then retry.
        Assert.Equal(new[] { next.Id, retry.Id }, (await executions.GetRecentByPipelineAsync(pipelineId, 2)).Select(x => x.Id));
        // Queued and pending executions are both listed, oldest first, while the failed root is
        // left out.
        var pending = (await executions.GetPendingAsync()).Select(x => x.Id).ToList();
        Assert.True(pending.IndexOf(retry.Id) < pending.IndexOf(next.Id));
        Assert.DoesNotContain(root.Id, pending);

        retry.Status = DeploymentExecutionStatus.Running;
        await executions.UpdateAsync(retry);
        Assert.Equal(DeploymentExecutionStatus.Running, (await executions.GetByIdAsync(retry.Id))?.Status);
        await executions.DeleteAsync(next.Id);
        Assert.Null(await executions.GetByIdAsync(next.Id));
    }

    [Fact]
    public async Task Archived_executions_leave_the_working_lists_and_keys_stay_unique_per_pipeline()
    {
        var executions = _database.Get<IDeploymentExecutionRepository>();
        var pipelineId = Guid.NewGuid();
        var archived = Execution(pipelineId, 2);
        var resuming = Execution(pipelineId, 1, DeploymentExecutionStatus.Resuming);
        resuming.RootExecutionId = archived.Id;
        resuming.TriggerIdempotencyKey = "tag-1";
        await executions.AddAsync(archived);
        await executions.AddAsync(resuming);
        // Archiving is a separate call after the insert.
        await executions.ArchiveAsync(archived.Id);

        // An archived execution leaves the recent and schedulable lists, and its chain lists only
        // resuming, not the archived root itself.
        Assert.DoesNotContain((await executions.GetRecentAsync()), x => x.Id == archived.Id);
        Assert.DoesNotContain((await executions.GetSchedulableAsync()), x => x.Id == archived.Id);
        Assert.Equal(new[] { resuming.Id }, (await executions.GetChainByRootIdAsync(archived.Id)).Select(x => x.Id));
        // Only the including-archived listing still returns it.
        Assert.Contains((await executions.GetRecentIncludingArchivedAsync()), x => x.Id == archived.Id);
        // A Resuming execution is schedulable but not pending.
        Assert.Contains((await executions.GetSchedulableAsync()), x => x.Id == resuming.Id);
        Assert.DoesNotContain((await executions.GetPendingAsync()), x => x.Id == resuming.Id);

        // Unarchiving puts it back into the recent list.
        await executions.UnarchiveAsync(archived.Id);
        Assert.Contains((await executions.GetRecentAsync()), x => x.Id == archived.Id);

        var again = Execution(pipelineId, 0);
        again.TriggerIdempotencyKey = "tag-1";
        // A second use of tag-1 in the same pipeline fails at the database, while the next lines
        // show the same key accepted for another pipeline.
        await Assert.ThrowsAsync<DbUpdateException>(() => executions.AddAsync(again));
        var otherPipeline = Execution(Guid.NewGuid(), 0);
        otherPipeline.TriggerIdempotencyKey = "tag-1";
        await executions.AddAsync(otherPipeline);
    }

    [Fact]
    public async Task Step_executions_are_listed_by_deployment_and_by_running_or_waiting_state()
    {
        var steps = _database.Get<IDeploymentStepExecutionRepository>();
        var executionId = Guid.NewGuid();
        var waiting = new DeploymentStepExecution { Id = Guid.NewGuid(), DeploymentExecutionId = executionId, Order = 2, Status = DeploymentStepStatus.WaitingApproval, StartedAt = Now };
        var running = new DeploymentStepExecution { Id = Guid.NewGuid(), DeploymentExecutionId = executionId, Order = 1, Status = DeploymentStepStatus.Running, StartedAt = Now };
        // Running status but no StartedAt.
        var notStarted = new DeploymentStepExecution { Id = Guid.NewGuid(), DeploymentExecutionId = executionId, Order = 3, Status = DeploymentStepStatus.Running };
        foreach (var step in new[] { waiting, running, notStarted })
            await steps.AddAsync(step);

        // Listed by Order, not by insertion order.
        Assert.Equal(new[] { running.Id, waiting.Id, notStarted.Id }, (await steps.GetByDeploymentAsync(executionId)).Select(x => x.Id));
        // Running excludes notStarted: status Running alone, without StartedAt, does not count.
        Assert.Equal(new[] { running.Id }, (await steps.GetRunningAsync()).Select(x => x.Id));
        Assert.Equal(new[] { waiting.Id }, (await steps.GetWaitingApprovalAsync()).Select(x => x.Id));

        running.Status = DeploymentStepStatus.Succeeded;
        running.Log = "done";
        await steps.UpdateAsync(running);
        // Once running is Succeeded, no step is running, and the log written by UpdateAsync is
        // stored.
        Assert.Empty(await steps.GetRunningAsync());
        Assert.Equal("done", (await steps.GetByIdAsync(running.Id))?.Log);
    }

    /// <summary>
    /// Adds test and build, in that order, to one new execution. AddRangeAsync reports true on
    /// success; with a job key that already exists in the execution, it reports false instead of
    /// throwing.
    /// </summary>
    private async Task<(IDeploymentJobExecutionRepository Jobs, DeploymentJobExecution Build, DeploymentJobExecution Test)> AddJobsAsync()
    {
        var jobs = _database.Get<IDeploymentJobExecutionRepository>();
        var executionId = Guid.NewGuid();
        var test = new DeploymentJobExecution { Id = Guid.NewGuid(), DeploymentExecutionId = executionId, JobKey = "test", Order = 2, QueuedAt = Now };
        var build = new DeploymentJobExecution { Id = Guid.NewGuid(), DeploymentExecutionId = executionId, JobKey = "build", Order = 1, QueuedAt = Now };
        Assert.True(await jobs.AddRangeAsync(new[] { test, build }));
        return (jobs, build, test);
    }

    [Fact]
    public async Task A_runner_claims_renews_and_completes_its_jobs()
    {
        var (jobs, build, test) = await AddJobsAsync();
        var runnerId = Guid.NewGuid();
        // Jobs are listed by Order, so build comes first.
        Assert.Equal(new[] { build.Id, test.Id }, (await jobs.GetByExecutionAsync(build.DeploymentExecutionId)).Select(x => x.Id));

        // A claim sets the runner and a lease ending at Now + 1 minute.
        Assert.True(await jobs.TryClaimAsync(build.Id, runnerId, "runner-1", Now.AddMinutes(1)));
        Assert.True(await jobs.TryClaimAsync(test.Id, runnerId, "runner-1", Now.AddMinutes(1)));
        Assert.Equal(2, (await jobs.GetActiveByRunnerAsync(runnerId)).Count);
        // One call extends the leases of several jobs to Now + 5 minutes.
        await jobs.RenewLeaseAsync(new[] { build.Id, test.Id }, Now.AddMinutes(5));
        Assert.True((await jobs.GetByIdAsync(test.Id))?.LeaseUntil > Now.AddMinutes(4));

        // Completion by the owning runner within its lease sets the status and FinishedAt and
        // clears LeaseUntil.
        Assert.True(await jobs.TryCompleteAsync(build.Id, runnerId, JobExecutionStatus.Succeeded, null, true, Now));
        var done = await jobs.GetByIdAsync(build.Id);
        Assert.Equal(JobExecutionStatus.Succeeded, done?.Status);
        Assert.NotNull(done?.FinishedAt);
        Assert.Null(done?.LeaseUntil);
        // The completed job no longer counts as active for the runner.
        Assert.Equal(new[] { test.Id }, (await jobs.GetActiveByRunnerAsync(runnerId)).Select(x => x.Id));

        var current = (await jobs.GetByIdAsync(test.Id))!;
        current.Status = JobExecutionStatus.Running;
        // An update with a freshly read job succeeds.
        Assert.True(await jobs.TryUpdateAsync(current));
        Assert.Equal(JobExecutionStatus.Running, (await jobs.GetByIdAsync(test.Id))?.Status);
    }

    [Fact]
    public async Task Dispatch_guards_claims_completions_lease_releases_versions_and_job_keys()
    {
        var (jobs, build, test) = await AddJobsAsync();
        var (runner, other) = (Guid.NewGuid(), Guid.NewGuid());
        Assert.True(await jobs.TryClaimAsync(build.Id, runner, "runner-1", Now.AddMinutes(1)));
        // A job that is already claimed cannot be claimed by another runner.
        Assert.False(await jobs.TryClaimAsync(build.Id, other, "runner-2", Now.AddMinutes(1)));
        // Completion fails for a runner that does not hold the claim.
        Assert.False(await jobs.TryCompleteAsync(build.Id, other, JobExecutionStatus.Succeeded, null, true, Now));
        // Completion fails for the owner too when its time, Now + 2, is past the lease end of Now
        // + 1.
        Assert.False(await jobs.TryCompleteAsync(build.Id, runner, JobExecutionStatus.Succeeded, null, true, Now.AddMinutes(2)));

        var later = Now.AddMinutes(2);
        // At Now + 2, the lease that ended at Now + 1 counts as expired.
        Assert.Contains((await jobs.GetExpiredLeasesAsync(later)), x => x.Id == build.Id);
        // The release names a runner; a runner other than the holder is refused.
        Assert.False(await jobs.TryReleaseExpiredLeaseAsync(build.Id, other, true, 2, "lost", later));
        Assert.True(await jobs.TryReleaseExpiredLeaseAsync(build.Id, runner, true, 2, "lost", later));
        var requeued = (await jobs.GetByIdAsync(build.Id))!;
        // Released with true and attempt 2, the job goes back to Pending with that attempt and the
        // error, and the next line checks its runner, lease and start are cleared.
        Assert.Equal((JobExecutionStatus.Pending, 2, "lost"), (requeued.Status, requeued.Attempt, requeued.Error));
        Assert.All(new object?[] { requeued.RunnerId, requeued.RunnerName, requeued.LeaseUntil, requeued.StartedAt }, Assert.Null);

        Assert.True(await jobs.TryClaimAsync(test.Id, runner, "runner-1", Now.AddMinutes(1)));
        // With no runner id and false, the job ends as Failed with FinishedAt set to the given
        // time instead of being requeued.
        Assert.True(await jobs.TryReleaseExpiredLeaseAsync(test.Id, null, false, 1, "gone", later));
        var failed = (await jobs.GetByIdAsync(test.Id))!;
        Assert.Equal(JobExecutionStatus.Failed, failed.Status);
        Assert.Equal(later, failed.FinishedAt!.Value, TimeSpan.FromMilliseconds(1));

        // Two copies of the same row: updating fresh changes the stored version, so the stale
        // copy's update is refused and its Version stays as it was read.
        var stale = (await jobs.GetByIdAsync(build.Id))!;
        var fresh = (await jobs.GetByIdAsync(build.Id))!;
        Assert.True(await jobs.TryUpdateAsync(fresh));
        var version = stale.Version;
        Assert.False(await jobs.TryUpdateAsync(stale));
        Assert.Equal(version, stale.Version);

        var duplicate = new DeploymentJobExecution { Id = Guid.NewGuid(), DeploymentExecutionId = build.DeploymentExecutionId, JobKey = "build" };
        // A second build key in the same execution is reported as false rather than thrown.
        Assert.False(await jobs.AddRangeAsync(new[] { duplicate }));
    }

    [Fact]
    public async Task Release_state_is_upserted_in_place()
    {
        var states = _database.Get<IDeploymentReleaseStateRepository>();
        var pipelineId = Guid.NewGuid();
        // The first upsert creates the row with an empty previous slot and no execution id.
        var first = await states.UpsertAsync(pipelineId, "blue", "", null);
        var executionId = Guid.NewGuid();
        var second = await states.UpsertAsync(pipelineId, "green", "blue", executionId);

        // The second upsert changes the same row, keeping its Id.
        Assert.Equal(first.Id, second.Id);
        var stored = await states.GetByPipelineAsync(pipelineId);
        Assert.Equal(("green", "blue", executionId), (stored?.ActiveSlot, stored?.PreviousSlot, stored?.LastSuccessfulExecutionId));
        // A context opened directly confirms that one row exists per pipeline.
        await using var db = await _database.ContextAsync();
        Assert.Equal(1, await db.DeploymentReleaseStates.CountAsync(x => x.PipelineId == pipelineId));
    }
}
