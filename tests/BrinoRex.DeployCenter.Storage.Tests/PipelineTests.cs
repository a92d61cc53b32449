/*
 * Exercises the pipeline-side repositories against a real database from the per-class fixture:
 * projects and their environments, pipelines with ordered steps, job graphs that steps point into,
 * and versioned step templates. Each test resolves repositories by interface and checks results
 * only through repository reads, so the assertions fix the ordering and replacement rules that
 * callers depend on. All four tests share one database. Listing assertions such as GetAllAsync
 * therefore rely on no other test in the class adding projects or templates.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using Xunit;

namespace BrinoRex.DeployCenter.Storage.Tests;

public sealed class PipelineTests : IClassFixture<StorageDatabase<PipelineTests>>
{
    private readonly StorageDatabase<PipelineTests> _database;

    public PipelineTests(StorageDatabase<PipelineTests> database) => _database = database;

    [Fact]
    public async Task Projects_and_their_environments_are_stored_found_and_deleted()
    {
        var projects = _database.Get<IProjectRepository>();
        var environments = _database.Get<IProjectEnvironmentRepository>();
        // web is added before api, yet GetAllAsync must return api first, so the listing is
        // ordered by key, not by insertion.
        var web = new Project { Id = Guid.NewGuid(), Key = "web" };
        var api = new Project { Id = Guid.NewGuid(), Key = "api" };
        await projects.AddAsync(web);
        await projects.AddAsync(api);
        await environments.AddAsync(new ProjectEnvironment { Id = Guid.NewGuid(), ProjectId = web.Id, EnvironmentKey = "staging" });
        var production = new ProjectEnvironment { Id = Guid.NewGuid(), ProjectId = web.Id, EnvironmentKey = "prod" };
        await environments.AddAsync(production);

        Assert.Equal(new[] { "api", "web" }, (await projects.GetAllAsync()).Select(x => x.Key));
        Assert.Equal(api.Id, (await projects.GetByKeyAsync("api"))?.Id);
        Assert.Equal(production.Id, (await environments.GetByProjectAndKeyAsync(web.Id, "prod"))?.Id);
        // Only web's two environments count, because api has none.
        Assert.Equal(2, (await environments.GetByProjectAsync(web.Id)).Count);

        production.EnvironmentKey = "production";
        await environments.UpdateAsync(production);
        Assert.Equal("production", (await environments.GetByIdAsync(production.Id))?.EnvironmentKey);
        // After renaming web and deleting api, the listing holds exactly one key. This shows
        // UpdateAsync changed the stored key rather than adding a row.
        web.Key = "website";
        await projects.UpdateAsync(web);
        await projects.DeleteAsync(api.Id);
        await environments.DeleteAsync(production.Id);
        Assert.Equal(new[] { "website" }, (await projects.GetAllAsync()).Select(x => x.Key));
        Assert.Null(await environments.GetByIdAsync(production.Id));
    }

    [Fact]
    public async Task Pipeline_steps_are_replaced_and_read_in_order()
    {
        var pipelines = _database.Get<IPipelineRepository>();
        var steps = _database.Get<IPipelineStepRepository>();
        // ProjectId is a fresh Guid with no stored project, and AddAsync still succeeds, so no
        // project row is required.
        var pipeline = new Pipeline { Id = Guid.NewGuid(), ProjectId = Guid.NewGuid(), Key = "deploy-web" };
        await pipelines.AddAsync(pipeline);
        Assert.Equal(pipeline.Id, (await pipelines.GetByKeyAsync("deploy-web"))?.Id);
        Assert.Single(await pipelines.GetByProjectAsync(pipeline.ProjectId));

        var old = new PipelineStep { Id = Guid.NewGuid(), PipelineId = pipeline.Id, Order = 1 };
        await steps.AddAsync(old);
        // second and first carry no PipelineId. ReplaceForPipelineAsync must attach them to the
        // given pipeline, or the ordered read would find nothing.
        var second = new PipelineStep { Id = Guid.NewGuid(), Order = 2 };
        var first = new PipelineStep { Id = Guid.NewGuid(), Order = 1 };
        // They are passed out of order (2, then 1). Reading back by Order gives first, second, and
        // the step stored before the replace is gone.
        await steps.ReplaceForPipelineAsync(pipeline.Id, new[] { second, first });

        Assert.Equal(new[] { first.Id, second.Id }, (await steps.GetOrderedByPipelineAsync(pipeline.Id)).Select(x => x.Id));
        Assert.Null(await steps.GetByIdAsync(old.Id));
    }

    [Fact]
    public async Task Job_graph_replacement_drops_unlisted_jobs_deletes_listed_steps_and_assigns_steps()
    {
        var jobs = _database.Get<IPipelineJobRepository>();
        var steps = _database.Get<IPipelineStepRepository>();
        var pipelineId = Guid.NewGuid();
        // Jobs and steps are created without a pipeline id, and the definition call ties them to
        // pipelineId.
        var build = new PipelineJob { Id = Guid.NewGuid(), Key = "build", Order = 1 };
        var test = new PipelineJob { Id = Guid.NewGuid(), Key = "test", Order = 2 };
        var compile = new PipelineStep { Id = Guid.NewGuid(), Order = 1 };
        var lint = new PipelineStep { Id = Guid.NewGuid(), Order = 2 };
        var unitTests = new PipelineStep { Id = Guid.NewGuid(), Order = 3 };
        // Jobs are passed test, then build, but they read back by Order, so build comes first. The
        // map assigns compile to build and unitTests to test. lint has no entry, so its JobId
        // stays null, giving build, null, test in step order.
        await jobs.ReplacePipelineDefinitionAsync(pipelineId, new[] { compile, lint, unitTests }, new[] { test, build },
            new Dictionary<Guid, Guid> { [compile.Id] = build.Id, [unitTests.Id] = test.Id });

        Assert.Equal(new[] { "build", "test" }, (await jobs.GetByPipelineAsync(pipelineId)).Select(x => x.Key));
        Assert.Equal(new Guid?[] { build.Id, null, test.Id }, (await steps.GetOrderedByPipelineAsync(pipelineId)).Select(x => x.JobId));

        var package = new PipelineJob { Id = Guid.NewGuid(), Key = "package", Order = 2 };
        // renamed reuses build's id with a new key, so the replace updates that job in place. test
        // is not listed and is removed, while package is new.
        var renamed = new PipelineJob { Id = build.Id, Key = "compile", Order = 1 };
        // The map moves compile to package, and lint's id in the last argument deletes that step,
        // leaving compile and unitTests.
        await jobs.ReplaceGraphAsync(pipelineId, new[] { renamed, package },
            new Dictionary<Guid, Guid> { [compile.Id] = package.Id }, new[] { lint.Id });

        Assert.Equal(new[] { "compile", "package" }, (await jobs.GetByPipelineAsync(pipelineId)).Select(x => x.Key));
        Assert.Null(await jobs.GetByIdAsync(test.Id));
        var remaining = await steps.GetOrderedByPipelineAsync(pipelineId);
        Assert.Equal(new[] { compile.Id, unitTests.Id }, remaining.Select(x => x.Id));
        // compile now points at package, not at the renamed build job it had before.
        Assert.Equal(package.Id, remaining[0].JobId);
    }

    [Fact]
    public async Task Template_versions_are_numbered_per_template()
    {
        var templates = _database.Get<IStepTemplateRepository>();
        var shell = new StepTemplate { Id = Guid.NewGuid(), Key = "shell" };
        var docker = new StepTemplate { Id = Guid.NewGuid(), Key = "docker" };
        await templates.AddAsync(shell);
        await templates.AddAsync(docker);

        // Calls interleave across templates: shell gets 1, docker 1, shell 2, shell 3. Numbering
        // therefore counts per template, not globally.
        await templates.AddVersionAsync(shell.Id, new StepTemplateVersion());
        await templates.AddVersionAsync(docker.Id, new StepTemplateVersion());
        await templates.AddVersionAsync(shell.Id, new StepTemplateVersion());
        var third = await templates.AddVersionAsync(shell.Id, new StepTemplateVersion());

        // Versions are listed newest first.
        Assert.Equal(new[] { 3, 2, 1 }, (await templates.GetVersionsAsync(shell.Id)).Select(x => x.Version));
        Assert.Equal(new[] { 1 }, (await templates.GetVersionsAsync(docker.Id)).Select(x => x.Version));
        Assert.Equal(third.Id, (await templates.GetLatestVersionAsync(shell.Id))?.Id);
        Assert.Equal(3, (await templates.GetVersionByIdAsync(third.Id))?.Version);
        Assert.Equal(docker.Id, (await templates.GetByKeyAsync("docker"))?.Id);
        // Templates list by key, so docker precedes shell even though it was added second.
        Assert.Equal(new[] { "docker", "shell" }, (await templates.GetAllAsync()).Select(x => x.Key));
    }
}
