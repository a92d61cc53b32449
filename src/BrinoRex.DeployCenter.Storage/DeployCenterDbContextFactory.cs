/*
 * Builds a DeployCenterDbContext outside the running host through the design-time factory
 * interface that Entity Framework tooling looks for, using the shared Postgres setup and the
 * context's schema.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using BrinoRex.Persistence.Postgres;

namespace BrinoRex.DeployCenter.Storage;

public sealed class DeployCenterDbContextFactory : IDesignTimeDbContextFactory<DeployCenterDbContext>
{
    public DeployCenterDbContext CreateDbContext(string[] args)
    {
        // The environment variable wins; without it, a fixed local connection string is used.
        var connectionString = Environment.GetEnvironmentVariable("BRINOREX_POSTGRES_CONNECTION_STRING")
                               ?? "Host=127.0.0.1;Port=55432;Database=brinorex_admin;Username=brinorex;Password=<password>";
        var options = BrinoRexPostgresDbContext.UseBrinoRexPostgres(new DbContextOptionsBuilder<DeployCenterDbContext>(), connectionString, "brinorex-deploy-center-migrations", DeployCenterDbContext.Schema).Options;
        return new DeployCenterDbContext(options);
    }
}
