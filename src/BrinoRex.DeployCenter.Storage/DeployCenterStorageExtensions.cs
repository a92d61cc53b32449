/*
 * Registers Deploy Center storage in a service collection and migrates its database.
 * AddBrinoRexDeployCenterStorage takes options through a callback and requires a connection
 * string. It then wires a singleton context factory on the shared Postgres setup, plus singleton
 * repositories and the text redactor. EnsureDeployCenterStorageAsync must run on a provider built
 * from that registration; it opens one context and applies migrations.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.EntityFrameworkCore;
using BrinoRex.DeployCenter.Application;
using BrinoRex.DeployCenter.Storage.Repositories;
using BrinoRex.Persistence.Postgres;

namespace BrinoRex.DeployCenter.Storage;

public sealed class DeployCenterStorageOptions
{
    /// <summary>
    /// Left empty by default, so registration throws unless the callback sets a non-blank value.
    /// </summary>
    public string ConnectionString { get; set; } = string.Empty;
}

public static class DeployCenterStorageServiceCollectionExtensions
{
    public static IServiceCollection AddBrinoRexDeployCenterStorage(this IServiceCollection services, Action<DeployCenterStorageOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configure);
        var options = new DeployCenterStorageOptions();
        // The callback runs once here, and the connection string is checked right after, before
        // anything is registered.
        configure(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.ConnectionString);
        // The same options instance configured above is registered as a singleton for consumers.
        services.AddSingleton(options);
        // Singleton lifetime matches the singleton services below that depend on the factory, such
        // as the redactor, which creates and disposes its own context per run.
        services.AddDbContextFactory<DeployCenterDbContext>(builder =>
            BrinoRexPostgresDbContext.UseBrinoRexPostgres(builder, options.ConnectionString, "brinorex-deploy-center", DeployCenterDbContext.Schema), ServiceLifetime.Singleton);
        // TryAdd keeps any implementation registered earlier for the same interface, so a host can
        // substitute a repository by registering it before this call.
        services.TryAddSingleton<IProjectRepository, ProjectRepository>();
        services.TryAddSingleton<IProjectEnvironmentRepository, ProjectEnvironmentRepository>();
        services.TryAddSingleton<IPipelineRepository, PipelineRepository>();
        services.TryAddSingleton<IPipelineStepRepository, PipelineStepRepository>();
        services.TryAddSingleton<IStepTemplateRepository, StepTemplateRepository>();
        services.TryAddSingleton<IDeploymentExecutionRepository, DeploymentExecutionRepository>();
        services.TryAddSingleton<IDeploymentStepExecutionRepository, DeploymentStepExecutionRepository>();
        services.TryAddSingleton<IUserRepository, UserRepository>();
        services.TryAddSingleton<IRoleRepository, RoleRepository>();
        services.TryAddSingleton<IUserRoleRepository, UserRoleRepository>();
        services.TryAddSingleton<IExternalIdentityRepository, ExternalIdentityRepository>();
        services.TryAddSingleton<IPublisherRepository, PublisherRepository>();
        services.TryAddSingleton<IExportBlacklistRepository, ExportBlacklistRepository>();
        services.TryAddSingleton<IServiceMonitorRepository, ServiceMonitorRepository>();
        services.TryAddSingleton<IStoreAccountRepository, StoreAccountRepository>();
        services.TryAddSingleton<IStoreAccountCredentialsRepository, StoreAccountCredentialsRepository>();
        services.TryAddSingleton<IStoreAppRepository, StoreAppRepository>();
        services.TryAddSingleton<IStoreReleaseRepository, StoreReleaseRepository>();
        services.TryAddSingleton<IStoreJobRepository, StoreJobRepository>();
        services.TryAddSingleton<IEnvironmentSecretRepository, EnvironmentSecretRepository>();
        services.TryAddSingleton<IPipelineTriggerRepository, PipelineTriggerRepository>();
        services.TryAddSingleton<INotificationChannelRepository, NotificationChannelRepository>();
        services.TryAddSingleton<IPipelineJobRepository, PipelineJobRepository>();
        services.TryAddSingleton<IDeploymentJobExecutionRepository, DeploymentJobExecutionRepository>();
        services.TryAddSingleton<IRunnerRepository, RunnerRepository>();
        services.TryAddSingleton<IRunnerRegistrationTokenRepository, RunnerRegistrationTokenRepository>();
        services.TryAddSingleton<IDeploymentReleaseStateRepository, DeploymentReleaseStateRepository>();
        services.TryAddSingleton<DeployCenterPersistentTextRedactor>();
        return services;
    }

    public static async Task EnsureDeployCenterStorageAsync(this IServiceProvider serviceProvider, CancellationToken ct = default)
    {
        // Throws if the storage registration was never added to this provider.
        var factory = serviceProvider.GetRequiredService<IDbContextFactory<DeployCenterDbContext>>();
        await using var db = await factory.CreateDbContextAsync(ct);
        // Migrations run through a short-lived context that is disposed when the method returns.
        await db.EnsureMigratedAsync(ct);
    }
}
