/*
 * Storage database provider choice: SQLite as zero, PostgreSQL as one.
 */
namespace BrinoRex.DeployCenter.Storage;

public enum DeployCenterStorageProvider
{
    Sqlite = 0,
    PostgreSql = 1,
}
