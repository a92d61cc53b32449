/*
 * Gives each test class its own PostgreSQL database and service provider, and supplies a cipher
 * whose output the redaction tests can predict. Services is set only in InitializeAsync, so Get
 * and ContextAsync work only after xUnit has initialized the fixture. DisposeAsync releases the
 * provider once the class's tests finish.
 */
using BrinoRex.DeployCenter.Application;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Xunit;

namespace BrinoRex.DeployCenter.Storage.Tests;

/// <summary>
/// A new database for one test class, named from BRINOREX_POSTGRES_CONNECTION_STRING's, set up as a caller does:
/// AddBrinoRexDeployCenterStorage, then EnsureDeployCenterStorageAsync.
/// </summary>
public sealed class StorageDatabase<TTests> : IAsyncLifetime
{
    /// <summary>
    /// The database name is the server's plus the test class name, lowercased. For example, a
    /// server database deploy and class PipelineTests give deploy_pipelinetests.
    /// </summary>
    public string ConnectionString { get; } = ForDatabase(typeof(TTests).Name);

    public ServiceProvider Services { get; private set; } = null!;

    /// <summary>
    /// Read on every access. When the variable is unset, building any fixture throws before it
    /// contacts the server.
    /// </summary>
    public static string ServerConnectionString =>
        Environment.GetEnvironmentVariable("BRINOREX_POSTGRES_CONNECTION_STRING")
        ?? throw new InvalidOperationException("BRINOREX_POSTGRES_CONNECTION_STRING must name a PostgreSQL server (see README).");

    private static string ForDatabase(string suffix)
    {
        var builder = new NpgsqlConnectionStringBuilder(ServerConnectionString);
        builder.Database = $"{builder.Database}_{suffix}".ToLowerInvariant();
        return builder.ConnectionString;
    }

    /// <summary>
    /// GetRequiredService throws on an unregistered type, so a test fails at resolution rather than
    /// on a null.
    /// </summary>
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public async Task<DeployCenterDbContext> ContextAsync() =>
        await Get<IDbContextFactory<DeployCenterDbContext>>().CreateDbContextAsync();

    public async Task InitializeAsync()
    {
        Services = new ServiceCollection()
            .AddLogging()
            .AddSingleton<ISecretCipher, TestCipher>()
            .AddBrinoRexDeployCenterStorage(options => options.ConnectionString = ConnectionString)
            .BuildServiceProvider();
        // Dropping the database first makes each run start empty, whatever earlier runs left
        // behind. The ensure step then recreates it.
        await using (var db = await ContextAsync())
            await db.Database.EnsureDeletedAsync();
        await Services.EnsureDeployCenterStorageAsync();
    }

    public async Task DisposeAsync() => await Services.DisposeAsync();
}

/// <summary>The tests' cipher: "enc:" before the plain text; anything else cannot be decrypted.</summary>
public sealed class TestCipher : ISecretCipher
{
    /// <summary>
    /// For example, "enc:ab" gives "ab", because [4..] drops the four-character prefix.
    /// </summary>
    public string Unprotect(string cipherText) => cipherText.StartsWith("enc:", StringComparison.Ordinal)
        ? cipherText[4..]
        : throw new FormatException("Not a cipher text of the tests.");
}
