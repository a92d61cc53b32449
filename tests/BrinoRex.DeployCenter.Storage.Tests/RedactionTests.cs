/*
 * Seeds secrets, step logs, a job error and notification channels, then runs the persistent text
 * redactor twice. The first pass rewrites stored text in place, and the second finds nothing left
 * to change. Secret values come from TestCipher, so the "enc:" cipher texts decrypt and BROKEN
 * throws. The first run must still succeed despite that failure.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using Xunit;

namespace BrinoRex.DeployCenter.Storage.Tests;

public sealed class RedactionTests : IClassFixture<StorageDatabase<RedactionTests>>
{
    private readonly StorageDatabase<RedactionTests> _database;

    public RedactionTests(StorageDatabase<RedactionTests> database) => _database = database;

    [Fact(Timeout = 30000)]
    public async Task Historical_text_loses_secret_values_sensitive_assignments_and_channel_headers_once()
    {
        var environmentId = Guid.NewGuid();
        var secrets = _database.Get<IEnvironmentSecretRepository>();
        await secrets.UpsertAsync(new EnvironmentSecret { ProjectEnvironmentId = environmentId, Name = "DB", CipherText = "enc:s3cr3t-value" });
        await secrets.UpsertAsync(new EnvironmentSecret { ProjectEnvironmentId = environmentId, Name = "BROKEN", CipherText = "not decryptable" });
        // SHORT decrypts to "ab", which appears inside "tab". The expected log keeps " tab", so a
        // value this short is not replaced in raw text.
        await secrets.UpsertAsync(new EnvironmentSecret { ProjectEnvironmentId = environmentId, Name = "SHORT", CipherText = "enc:ab" });
        var steps = _database.Get<IDeploymentStepExecutionRepository>();
        var jobs = _database.Get<IDeploymentJobExecutionRepository>();
        // A 100,000-character tail under the 30-second timeout checks that scanning a long log
        // stays bounded. The tail must come back unchanged.
        var blob = new string('x', 100_000);
        var step = new DeploymentStepExecution { Id = Guid.NewGuid(), Log = "connecting with s3cr3t-value\npassword=hunter2 api_key: abc123 tab\npassword: \"my secret phrase\" next " + blob };
        var clean = new DeploymentStepExecution { Id = Guid.NewGuid(), Log = "all good" };
        await steps.AddAsync(step);
        await steps.AddAsync(clean);
        var job = new DeploymentJobExecution { Id = Guid.NewGuid(), JobKey = "deploy", Error = "failed: token=s3cr3t-value" };
        await jobs.AddRangeAsync(new[] { job });
        var channels = _database.Get<INotificationChannelRepository>();
        var webhook = new NotificationChannel { Id = Guid.NewGuid(), Name = "hook", IsEnabled = true, ConfigJson = "{\"url\":\"http://localhost/hook\",\"headers\":{\"Authorization\":\"Bearer x\"}}" };
        var plain = new NotificationChannel { Id = Guid.NewGuid(), Name = "plain", IsEnabled = true, ConfigJson = "{\"url\":\"http://localhost/plain\"}" };
        await channels.AddAsync(webhook);
        await channels.AddAsync(plain);
        var redactor = _database.Get<DeployCenterPersistentTextRedactor>();

        // Each count is 1, matching the one step, one job and one channel that change. The clean
        // step and the plain channel do not count.
        Assert.Equal(new DeployCenterPersistentTextRedactionResult(1, 1, 1), await redactor.RedactAsync());

        // Besides the decrypted DB value, the values after password= and api_key: are masked. The
        // quoted value is replaced whole while its quotes stay.
        Assert.Equal("connecting with ***\npassword=*** api_key: *** tab\npassword: \"***\" next " + blob,
            (await steps.GetByIdAsync(step.Id))?.Log);
        Assert.Equal("failed: token=***", (await jobs.GetByIdAsync(job.Id))?.Error);
        var sanitized = await channels.GetByIdAsync(webhook.Id);
        // The headers object is dropped from the webhook config, and that channel is disabled.
        // plain has no headers and stays enabled.
        Assert.Equal(("{\"url\":\"http://localhost/hook\"}", false), (sanitized?.ConfigJson, sanitized?.IsEnabled));
        Assert.True((await channels.GetByIdAsync(plain.Id))?.IsEnabled);

        // All counts are zero, so text already redacted is not matched again.
        Assert.Equal(new DeployCenterPersistentTextRedactionResult(0, 0, 0), await redactor.RedactAsync());
    }
}
