// Stores a project with an environment and a secret, a pipeline with two steps and an execution, reads them
// back, then redacts the stored texts: the storage library used as a Deploy Center host uses it.
using System.Text;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using BrinoRex.DeployCenter.Storage;
using Microsoft.Extensions.DependencyInjection;

// The connection string comes only from this environment variable; when it is unset or blank, the
// program prints how to set it and exits with code 1 before any service is built.
var connectionString = Environment.GetEnvironmentVariable("BRINOREX_POSTGRES_CONNECTION_STRING");
if (string.IsNullOrWhiteSpace(connectionString))
{
    Console.Error.WriteLine("BRINOREX_POSTGRES_CONNECTION_STRING is not set. Set it to a PostgreSQL connection string, such as");
    Console.Error.WriteLine("Host=127.0.0.1;Port=55432;Database=brinorex_example;Username=brinorex");
    return 1;
}

// Base64Cipher is registered as ISecretCipher next to the storage services in one provider. The
// await using disposes the provider when the top-level code returns.
await using var services = new ServiceCollection()
    .AddLogging()
    .AddSingleton<ISecretCipher, Base64Cipher>()
    .AddBrinoRexDeployCenterStorage(options => options.ConnectionString = connectionString)
    .BuildServiceProvider();
// Storage set-up on the built provider, awaited once before the first repository call below.
await services.EnsureDeployCenterStorageAsync();
// Every call resolves the service again from the root provider, and GetRequiredService throws if
// the type is not registered.
T Get<T>() where T : notnull => services.GetRequiredService<T>();

// The UTC time to the second, in 14 digits, makes the project key differ between runs on the same
// database. Two runs within the same second would produce the same key.
var key = $"example-{DateTime.UtcNow:yyyyMMddHHmmss}";
var project = new Project { Id = Guid.NewGuid(), Key = key };
await Get<IProjectRepository>().AddAsync(project);
// Points at project.Id, so the project row is added first.
var environment = new ProjectEnvironment { Id = Guid.NewGuid(), ProjectId = project.Id, EnvironmentKey = "production" };
await Get<IProjectEnvironmentRepository>().AddAsync(environment);
// The stored CipherText is Base64Cipher.Protect of the value, which is the form
// Base64Cipher.Unprotect turns back.
await Get<IEnvironmentSecretRepository>().UpsertAsync(new EnvironmentSecret
{
    ProjectEnvironmentId = environment.Id, Name = "DEPLOY_TOKEN", CipherText = Base64Cipher.Protect("tok-5f3a9c"),
});
var pipeline = new Pipeline { Id = Guid.NewGuid(), ProjectId = project.Id, Key = $"{key}-deploy" };
await Get<IPipelineRepository>().AddAsync(pipeline);
// ReplaceForPipelineAsync receives steps with Order 1 and 2; the listing below prints those
// orders.
await Get<IPipelineStepRepository>().ReplaceForPipelineAsync(pipeline.Id, new[]
{
    new PipelineStep { Id = Guid.NewGuid(), Order = 1 },
    new PipelineStep { Id = Guid.NewGuid(), Order = 2 },
});
var execution = new DeploymentExecution
{
    Id = Guid.NewGuid(), PipelineId = pipeline.Id, Status = DeploymentExecutionStatus.Succeeded, CreatedAt = DateTimeOffset.UtcNow,
};
await Get<IDeploymentExecutionRepository>().AddAsync(execution);
// The log holds the secret's own value and a password=value pair, so the redaction below has
// stored text it can change; the lines printed before and after show the difference.
var step = new DeploymentStepExecution
{
    Id = Guid.NewGuid(), DeploymentExecutionId = execution.Id, Order = 1, Status = DeploymentStepStatus.Succeeded,
    StartedAt = DateTimeOffset.UtcNow, Log = "uploading with tok-5f3a9c; password=hunter2",
};
await Get<IDeploymentStepExecutionRepository>().AddAsync(step);

// GetByKeyAsync can return null, hence the ?. operators in the output line.
var storedProject = await Get<IProjectRepository>().GetByKeyAsync(key);
Console.WriteLine($"project {storedProject?.Key} ({storedProject?.Id})");
foreach (var storedEnvironment in await Get<IProjectEnvironmentRepository>().GetByProjectAsync(project.Id))
{
    // Only the secret names are printed, never their cipher texts.
    var secretNames = (await Get<IEnvironmentSecretRepository>().GetByEnvironmentAsync(storedEnvironment.Id)).Select(secret => secret.Name);
    Console.WriteLine($"  environment {storedEnvironment.EnvironmentKey}, secrets: {string.Join(", ", secretNames)}");
}
foreach (var storedPipeline in await Get<IPipelineRepository>().GetByProjectAsync(project.Id))
{
    var steps = await Get<IPipelineStepRepository>().GetOrderedByPipelineAsync(storedPipeline.Id);
    Console.WriteLine($"  pipeline {storedPipeline.Key}, steps: {string.Join(", ", steps.Select(s => s.Order))}");
    // Called without a count, so the repository's default limit applies.
    foreach (var storedExecution in await Get<IDeploymentExecutionRepository>().GetRecentByPipelineAsync(storedPipeline.Id))
        Console.WriteLine($"    execution {storedExecution.Id}: {storedExecution.Status}");
}
Console.WriteLine($"step log before redaction: {(await Get<IDeploymentStepExecutionRepository>().GetByIdAsync(step.Id))?.Log}");

// The redactor is resolved as its concrete class, and its result carries the three counts printed
// on the next line.
var result = await Get<DeployCenterPersistentTextRedactor>().RedactAsync();
Console.WriteLine($"redacted {result.ChangedStepLogs} step log(s), {result.ChangedJobErrors} job error(s), {result.SanitizedNotificationChannels} channel(s)");
// Reading the step again shows what is now stored, not the in-memory step object, whose Log is
// unchanged.
Console.WriteLine($"step log after redaction: {(await Get<IDeploymentStepExecutionRepository>().GetByIdAsync(step.Id))?.Log}");
// Exit code 0 after a full run, against 1 when the connection string is missing.
return 0;

/// <summary>The example's own ISecretCipher: Base64, not encryption. A real host protects secrets with a real key.</summary>
sealed class Base64Cipher : ISecretCipher
{
    /// <summary>
    /// Static and used only by this example to produce cipher text. Unprotect reverses it byte for
    /// byte through UTF-8.
    /// </summary>
    public static string Protect(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// Convert.FromBase64String throws FormatException when the stored text is not valid Base64.
    /// </summary>
    public string Unprotect(string cipherText) => Encoding.UTF8.GetString(Convert.FromBase64String(cipherText));
}
