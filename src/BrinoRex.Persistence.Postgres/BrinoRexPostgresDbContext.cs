using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql;

namespace BrinoRex.Persistence.Postgres;

/// <summary>Shared PostgreSQL set-up of the BrinoRex services' DbContexts.</summary>
public static class BrinoRexPostgresDbContext
{
    /// <summary>
    /// Npgsql with the application's name, <paramref name="schema"/> as search path and as the schema of the
    /// migrations-history table, and snake_case table and column names.
    /// </summary>
    public static DbContextOptionsBuilder UseBrinoRexPostgres(DbContextOptionsBuilder builder, string connectionString, string applicationName, string schema)
    {
        var connection = new NpgsqlConnectionStringBuilder(connectionString)
        {
            ApplicationName = applicationName,
            SearchPath = schema,
        };
        return builder
            .UseNpgsql(connection.ConnectionString, npgsql => npgsql.MigrationsHistoryTable(HistoryRepository.DefaultTableName, schema))
            .UseSnakeCaseNamingConvention();
    }

    public static DbContextOptionsBuilder<TContext> UseBrinoRexPostgres<TContext>(DbContextOptionsBuilder<TContext> builder, string connectionString, string applicationName, string schema)
        where TContext : DbContext
        => (DbContextOptionsBuilder<TContext>)UseBrinoRexPostgres((DbContextOptionsBuilder)builder, connectionString, applicationName, schema);
}
