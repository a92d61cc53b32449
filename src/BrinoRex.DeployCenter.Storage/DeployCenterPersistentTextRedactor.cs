/*
 * Rewrites stored Deploy Center text so that known secret values no longer appear in it.
 * RedactAsync decrypts the stored environment secrets, masks them in step logs and job errors,
 * then runs the shared assignment sanitizer. It also strips the headers entry from notification
 * channel configs. All edits are made on tracked entities of one context and written by a single
 * save, and the counts of changed rows come back in a result record.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;

namespace BrinoRex.DeployCenter.Storage;

public sealed class DeployCenterPersistentTextRedactor
{
    private readonly IDbContextFactory<DeployCenterDbContext> _factory;
    private readonly ISecretCipher _cipher;
    private readonly ILogger<DeployCenterPersistentTextRedactor> _logger;
    public DeployCenterPersistentTextRedactor(
        IDbContextFactory<DeployCenterDbContext> factory,
        ISecretCipher cipher,
        ILogger<DeployCenterPersistentTextRedactor> logger)
    {
        _factory = factory;
        _cipher = cipher;
        _logger = logger;
    }

    public async Task<DeployCenterPersistentTextRedactionResult> RedactAsync(CancellationToken ct = default)
    {
        // One context serves the whole run: step, job and channel rows load tracked, so setting
        // their properties below is what the final save persists.
        await using var db = await _factory.CreateDbContextAsync(ct);

        var values = new List<string>();
        foreach (var secret in await db.EnvironmentSecrets.AsNoTracking().ToListAsync(ct))
        {
            // A secret that fails to decrypt is logged and skipped, and values under three
            // characters are left out, so very short strings are never masked in ordinary text.
            try
            {
                var value = _cipher.Unprotect(secret.CipherText);
                if (value.Length >= 3)
                    values.Add(value);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Could not load one encrypted environment secret while redacting historical Deploy Center text.");
            }
        }

        // Longest first matters when one secret contains another: with "abcdef" and "abc",
        // replacing "abc" first would leave "***def", and the longer value could no longer match.
        values = values
            .Distinct(StringComparer.Ordinal)
            .OrderByDescending(static value => value.Length)
            .ToList();

        static string Redact(string text, List<string> values)
        {
            foreach (var value in values)
                text = text.Replace(value, "***", StringComparison.Ordinal);
            // After the literal replacements, assignment-style secrets are masked by the shared
            // sanitizer, and a null result is stored as an empty string.
            return SensitiveTextSanitizer.RedactSensitiveAssignments(text) ?? string.Empty;
        }

        var stepRows = await db.DeploymentStepExecutions
            .Where(step => step.Log != null && step.Log != string.Empty)
            .ToListAsync(ct);
        var jobs = await db.DeploymentJobExecutions
            .Where(job => job.Error != null && job.Error != string.Empty)
            .ToListAsync(ct);

        var changedSteps = 0;
        foreach (var step in stepRows)
        {
            var redacted = Redact(step.Log, values);
            // Only rows whose text actually changed are modified and counted, and these counts
            // decide whether a save happens.
            if (!string.Equals(step.Log, redacted, StringComparison.Ordinal))
            {
                step.Log = redacted;
                changedSteps++;
            }
        }

        var changedJobs = 0;
        foreach (var job in jobs)
        {
            var redacted = Redact(job.Error, values);
            if (!string.Equals(job.Error, redacted, StringComparison.Ordinal))
            {
                job.Error = redacted;
                changedJobs++;
            }
        }

        var sanitizedChannels = 0;
        foreach (var channel in await db.NotificationChannels.ToListAsync(ct))
        {
            if (string.IsNullOrWhiteSpace(channel.ConfigJson))
                continue;
            // Channels whose config is not a JSON object or has no headers key are left untouched;
            // when headers are removed, the channel is also disabled and its UpdatedAt stamped.
            if (JsonNode.Parse(channel.ConfigJson) is not JsonObject config || !config.Remove("headers"))
                continue;
            channel.ConfigJson = config.ToJsonString();
            channel.IsEnabled = false;
            channel.UpdatedAt = DateTimeOffset.UtcNow;
            sanitizedChannels++;
        }

        if (changedSteps + changedJobs + sanitizedChannels > 0)
            await db.SaveChangesAsync(ct);
        return new DeployCenterPersistentTextRedactionResult(changedSteps, changedJobs, sanitizedChannels);
    }
}

public sealed record DeployCenterPersistentTextRedactionResult(
    int ChangedStepLogs,
    int ChangedJobErrors,
    int SanitizedNotificationChannels = 0);
