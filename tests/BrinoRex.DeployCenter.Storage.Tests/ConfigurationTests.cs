/*
 * Checks the secret, trigger, notification channel and service monitor repositories against the
 * class's shared database fixture. The static Now is set once per test class, so all times in a
 * test are offsets from one fixed instant. Tests use fresh Guids for their parent ids. The counts
 * over whole tables hold because only one test here adds each kind of row.
 */
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Domain;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace BrinoRex.DeployCenter.Storage.Tests;

public sealed class ConfigurationTests : IClassFixture<StorageDatabase<ConfigurationTests>>
{
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;
    private readonly StorageDatabase<ConfigurationTests> _database;

    public ConfigurationTests(StorageDatabase<ConfigurationTests> database) => _database = database;

    [Fact]
    public async Task Environment_secrets_are_upserted_in_place_and_deleted()
    {
        var secrets = _database.Get<IEnvironmentSecretRepository>();
        var environmentId = Guid.NewGuid();
        await secrets.UpsertAsync(new EnvironmentSecret { ProjectEnvironmentId = environmentId, Name = "TOKEN", CipherText = "enc:one" });
        await secrets.UpsertAsync(new EnvironmentSecret { ProjectEnvironmentId = environmentId, Name = "API_KEY", CipherText = "enc:key" });
        var created = (await secrets.GetByEnvironmentAndNameAsync(environmentId, "TOKEN"))!;
        // A second upsert on TOKEN with new cipher text, made after created has been read.
        await secrets.UpsertAsync(new EnvironmentSecret { ProjectEnvironmentId = environmentId, Name = "TOKEN", CipherText = "enc:two" });

        var all = await secrets.GetByEnvironmentAsync(environmentId);
        Assert.Equal(new[] { "API_KEY", "TOKEN" }, all.Select(x => x.Name));
        // Index 1 is TOKEN because the list is ordered by name: API_KEY comes before TOKEN.
        var updated = all[1];
        // The upsert kept the row's Id and CreatedAt and replaced only the cipher text.
        Assert.Equal((created.Id, created.CreatedAt, "enc:two"), (updated.Id, updated.CreatedAt, updated.CipherText));
        // UpdatedAt must strictly grow on an update in place.
        Assert.True(updated.UpdatedAt > created.UpdatedAt);

        // Deletes one secret by environment and name; the other stays until
        // DeleteByEnvironmentAsync.
        await secrets.DeleteAsync(environmentId, "TOKEN");
        Assert.Equal(new[] { "API_KEY" }, (await secrets.GetByEnvironmentAsync(environmentId)).Select(x => x.Name));
        await secrets.DeleteByEnvironmentAsync(environmentId);
        Assert.Empty(await secrets.GetByEnvironmentAsync(environmentId));
    }

    [Fact]
    public async Task Triggers_are_found_by_token_and_due_schedules_come_earliest_first()
    {
        var triggers = _database.Get<IPipelineTriggerRepository>();
        var pipelineId = Guid.NewGuid();
        // A negative dueInMinutes means already due, a positive one means due later, and null
        // leaves NextDueAt unset.
        PipelineTrigger Trigger(TriggerKind kind, bool enabled, int? dueInMinutes, string? token = null) => new()
        {
            Id = Guid.NewGuid(), PipelineId = pipelineId, Kind = kind, IsEnabled = enabled, Token = token,
            NextDueAt = dueInMinutes is { } minutes ? Now.AddMinutes(minutes) : null, CreatedAt = Now,
        };
        var later = Trigger(TriggerKind.Schedule, true, -1);
        var earlier = Trigger(TriggerKind.Schedule, true, -5);
        var webhook = Trigger(TriggerKind.Webhook, true, -10, "hook-token");
        // Six triggers, of which only later and earlier should be due: the disabled one, the one
        // due in 5 minutes, the one with no due time and the webhook must all be skipped.
        foreach (var trigger in new[] { later, earlier, webhook, Trigger(TriggerKind.Schedule, false, -3),
                     Trigger(TriggerKind.Schedule, true, 5), Trigger(TriggerKind.Schedule, true, null) })
            await triggers.AddAsync(trigger);

        // Earliest first: earlier (Now−5 min) comes before later (Now−1 min), even though it was
        // added after.
        Assert.Equal(new[] { earlier.Id, later.Id }, (await triggers.GetDueSchedulesAsync(Now)).Select(x => x.Id));
        Assert.Equal(webhook.Id, (await triggers.GetByTokenAsync("hook-token"))?.Id);
        Assert.Equal(6, (await triggers.GetByPipelineAsync(pipelineId)).Count);

        // Moving later an hour ahead and deleting earlier leaves no trigger due at Now.
        later.NextDueAt = Now.AddHours(1);
        await triggers.UpdateAsync(later);
        await triggers.DeleteAsync(earlier.Id);
        Assert.Empty(await triggers.GetDueSchedulesAsync(Now));
        // Six added and one deleted leaves 5.
        Assert.Equal(5, (await triggers.GetAllAsync()).Count);
    }

    [Fact]
    public async Task Notification_channels_are_listed_per_project_and_record_deliveries()
    {
        var channels = _database.Get<INotificationChannelRepository>();
        var (projectId, otherProjectId) = (Guid.NewGuid(), Guid.NewGuid());
        var slack = new NotificationChannel { Id = Guid.NewGuid(), ProjectId = projectId, Name = "slack", IsEnabled = true };
        var email = new NotificationChannel { Id = Guid.NewGuid(), ProjectId = projectId, Name = "email", IsEnabled = true };
        // Besides slack and email, there is a disabled pager, a slack channel in another project
        // and a global channel with no ProjectId.
        foreach (var channel in new[] { slack, email,
                     new NotificationChannel { Id = Guid.NewGuid(), ProjectId = projectId, Name = "pager", IsEnabled = false },
                     new NotificationChannel { Id = Guid.NewGuid(), ProjectId = otherProjectId, Name = "slack", IsEnabled = true },
                     new NotificationChannel { Id = Guid.NewGuid(), Name = "global", IsEnabled = true } })
            await channels.AddAsync(channel);

        // Only enabled channels of this project, ordered by name: email before slack.
        Assert.Equal(new[] { email.Id, slack.Id }, (await channels.GetEnabledByProjectAsync(projectId)).Select(x => x.Id));
        Assert.Equal(slack.Id, (await channels.GetByProjectAndNameAsync(projectId, "slack"))?.Id);
        // The same name in the same project fails at the database with DbUpdateException. The
        // other project's slack was accepted, so the uniqueness holds per project.
        await Assert.ThrowsAsync<DbUpdateException>(() => channels.AddAsync(
            new NotificationChannel { Id = Guid.NewGuid(), ProjectId = projectId, Name = "slack" }));

        // Records the time, a failed outcome and the receipt JSON on the channel itself.
        await channels.RecordDeliveryAsync(slack.Id, Now, false, "{\"status\":500}");
        var delivered = await channels.GetByIdAsync(slack.Id);
        Assert.Equal((false, "{\"status\":500}"), (delivered?.LastDeliverySuccess, delivered?.LastDeliveryReceiptJson));

        email.IsEnabled = false;
        await channels.UpdateAsync(email);
        await channels.DeleteAsync(slack.Id);
        // Email was disabled and slack deleted, so the project has no enabled channel left.
        Assert.Empty(await channels.GetEnabledByProjectAsync(projectId));
        // Five added and one deleted leaves 4, counting the other project's channel and the global
        // one.
        Assert.Equal(4, (await channels.GetAllAsync()).Count);
    }

    [Fact]
    public async Task Service_monitors_list_the_enabled_ones()
    {
        var monitors = _database.Get<IServiceMonitorRepository>();
        var api = new ServiceMonitor { Id = Guid.NewGuid(), IsEnabled = true };
        var web = new ServiceMonitor { Id = Guid.NewGuid(), IsEnabled = true };
        await monitors.AddAsync(api);
        await monitors.AddAsync(web);
        await monitors.AddAsync(new ServiceMonitor { Id = Guid.NewGuid() });
        // Both sides are ordered because the query's order is not part of the check; the monitor
        // that is not enabled stays out.
        Assert.Equal(new[] { api.Id, web.Id }.Order(), (await monitors.GetEnabledAsync()).Select(x => x.Id).Order());

        web.IsEnabled = false;
        await monitors.UpdateAsync(web);
        // The update gives UpdatedAt a value other than default.
        Assert.NotEqual(default, (await monitors.GetByIdAsync(web.Id))?.UpdatedAt);
        await monitors.DeleteAsync(api.Id);
        Assert.Empty(await monitors.GetEnabledAsync());
        // Three added and one deleted leaves 2, including the now-disabled web monitor.
        Assert.Equal(2, (await monitors.GetAllAsync()).Count);
    }
}
