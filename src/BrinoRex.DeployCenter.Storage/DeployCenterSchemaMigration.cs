/*
 * Brings a DeployCenter database up to the expected schema by running the EF Core migrations and
 * then raw SQL that can be repeated without changing the schema again. On PostgreSQL it creates
 * one table and index, adds two store_apps columns, and stops there. On SQLite it runs an embedded
 * create-if-missing script, adds each listed column only where its table exists and lacks it, then
 * builds indexes and rewrites notification channel rows. The two private helpers read SQLite
 * metadata through the context's own connection, opening and closing it only when it was closed on
 * entry. Any other provider gets nothing beyond the EF migrations.
 */
using Microsoft.EntityFrameworkCore;

namespace BrinoRex.DeployCenter.Storage;

internal static class DeployCenterSchemaMigration
{
    /// <summary>
    /// Every statement uses IF NOT EXISTS, so rerunning it changes nothing. A fresh database gets
    /// these tables with all their current columns, while a table that already exists is left
    /// exactly as it is, which is why older tables still need SqliteColumnAdds. Ids are stored as
    /// TEXT, and flags and times as INTEGER. Tables such as deployment_executions, pipeline_steps
    /// and store_apps are not created here.
    /// </summary>
    private const string SqliteScript = """
        CREATE TABLE IF NOT EXISTS "environment_secrets" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_environment_secrets" PRIMARY KEY,
            "ProjectEnvironmentId" TEXT NOT NULL,
            "Name" TEXT NOT NULL,
            "CipherText" TEXT NOT NULL,
            "CreatedAt" INTEGER NOT NULL,
            "UpdatedAt" INTEGER NOT NULL
        );
        CREATE UNIQUE INDEX IF NOT EXISTS "IX_environment_secrets_ProjectEnvironmentId_Name"
            ON "environment_secrets" ("ProjectEnvironmentId", "Name");
        CREATE TABLE IF NOT EXISTS "pipeline_triggers" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_pipeline_triggers" PRIMARY KEY,
            "PipelineId" TEXT NOT NULL,
            "Kind" INTEGER NOT NULL,
            "IsEnabled" INTEGER NOT NULL,
            "Token" TEXT NULL,
            "SecretCipher" TEXT NULL,
            "CronExpression" TEXT NULL,
            "NextDueAt" INTEGER NULL,
            "LastFiredAt" INTEGER NULL,
            "LastError" TEXT NULL,
            "Description" TEXT NULL,
            "CreatedAt" INTEGER NOT NULL,
            "UpdatedAt" INTEGER NOT NULL
        );
        CREATE INDEX IF NOT EXISTS "IX_pipeline_triggers_PipelineId" ON "pipeline_triggers" ("PipelineId");
        CREATE UNIQUE INDEX IF NOT EXISTS "IX_pipeline_triggers_Token" ON "pipeline_triggers" ("Token") WHERE "Token" IS NOT NULL;
        CREATE INDEX IF NOT EXISTS "IX_pipeline_triggers_Kind_IsEnabled_NextDueAt" ON "pipeline_triggers" ("Kind", "IsEnabled", "NextDueAt");
        CREATE TABLE IF NOT EXISTS "notification_channels" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_notification_channels" PRIMARY KEY,
            "ProjectId" TEXT NULL,
            "Name" TEXT NOT NULL,
            "Kind" INTEGER NOT NULL,
            "IsEnabled" INTEGER NOT NULL,
            "ConfigJson" TEXT NULL,
            "SecretCipher" TEXT NULL,
            "Events" TEXT NOT NULL,
            "LastDeliveryAt" INTEGER NULL,
            "LastDeliverySuccess" INTEGER NULL,
            "LastDeliveryReceiptJson" TEXT NULL,
            "CreatedAt" INTEGER NOT NULL,
            "UpdatedAt" INTEGER NOT NULL
        );
        CREATE INDEX IF NOT EXISTS "IX_notification_channels_Name" ON "notification_channels" ("Name");
        CREATE INDEX IF NOT EXISTS "IX_notification_channels_IsEnabled" ON "notification_channels" ("IsEnabled");
        CREATE TABLE IF NOT EXISTS "pipeline_jobs" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_pipeline_jobs" PRIMARY KEY,
            "PipelineId" TEXT NOT NULL,
            "Key" TEXT NOT NULL,
            "Name" TEXT NOT NULL,
            "Order" INTEGER NOT NULL,
            "DependsOnJson" TEXT NULL,
            "RequirementsJson" TEXT NULL,
            "ArtifactInputsJson" TEXT NULL,
            "TimeoutMinutes" INTEGER NULL,
            "RetryOnRunnerLoss" INTEGER NOT NULL,
            "Priority" INTEGER NOT NULL DEFAULT 0,
            "PreferredLabelsJson" TEXT NULL
        );
        CREATE INDEX IF NOT EXISTS "IX_pipeline_jobs_PipelineId_Order" ON "pipeline_jobs" ("PipelineId", "Order");
        CREATE UNIQUE INDEX IF NOT EXISTS "IX_pipeline_jobs_PipelineId_Key" ON "pipeline_jobs" ("PipelineId", "Key");
        CREATE TABLE IF NOT EXISTS "deployment_job_executions" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_deployment_job_executions" PRIMARY KEY,
            "DeploymentExecutionId" TEXT NOT NULL,
            "PipelineJobId" TEXT NULL,
            "JobKey" TEXT NOT NULL,
            "Name" TEXT NOT NULL,
            "Order" INTEGER NOT NULL,
            "DependsOnJson" TEXT NULL,
            "RequirementsJson" TEXT NULL,
            "ArtifactInputsJson" TEXT NULL,
            "RetryOnRunnerLoss" INTEGER NOT NULL,
            "Status" INTEGER NOT NULL,
            "RunnerId" TEXT NULL,
            "RunnerName" TEXT NULL,
            "Attempt" INTEGER NOT NULL,
            "LeaseUntil" INTEGER NULL,
            "SourceJobExecutionId" TEXT NULL,
            "QueuedAt" INTEGER NULL,
            "StartedAt" INTEGER NULL,
            "FinishedAt" INTEGER NULL,
            "Error" TEXT NULL,
            "Version" INTEGER NOT NULL DEFAULT 0,
            "Priority" INTEGER NOT NULL DEFAULT 0,
            "PreferredLabelsJson" TEXT NULL
        );
        CREATE INDEX IF NOT EXISTS "IX_deployment_job_executions_DeploymentExecutionId" ON "deployment_job_executions" ("DeploymentExecutionId");
        CREATE UNIQUE INDEX IF NOT EXISTS "IX_deployment_job_executions_DeploymentExecutionId_JobKey" ON "deployment_job_executions" ("DeploymentExecutionId", "JobKey");
        CREATE INDEX IF NOT EXISTS "IX_deployment_job_executions_Status_LeaseUntil" ON "deployment_job_executions" ("Status", "LeaseUntil");
        CREATE INDEX IF NOT EXISTS "IX_deployment_job_executions_RunnerId" ON "deployment_job_executions" ("RunnerId");
        CREATE TABLE IF NOT EXISTS "runners" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_runners" PRIMARY KEY,
            "Name" TEXT NOT NULL,
            "Description" TEXT NULL,
            "Role" TEXT NOT NULL DEFAULT 'execution',
            "TokenHash" TEXT NOT NULL,
            "CapabilitiesJson" TEXT NOT NULL,
            "Slots" INTEGER NOT NULL,
            "IsEnabled" INTEGER NOT NULL,
            "AllowedPipelinesJson" TEXT NULL,
            "Version" TEXT NULL,
            "RegisteredAt" INTEGER NOT NULL,
            "LastSeenAt" INTEGER NOT NULL
        );
        CREATE UNIQUE INDEX IF NOT EXISTS "IX_runners_Name" ON "runners" ("Name");
        CREATE INDEX IF NOT EXISTS "IX_runners_TokenHash" ON "runners" ("TokenHash");
        CREATE TABLE IF NOT EXISTS "runner_registration_tokens" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_runner_registration_tokens" PRIMARY KEY,
            "Name" TEXT NOT NULL,
            "TokenHash" TEXT NOT NULL,
            "Role" TEXT NOT NULL DEFAULT 'execution',
            "CreatedAt" INTEGER NOT NULL,
            "ExpiresAt" INTEGER NULL,
            "RevokedAt" INTEGER NULL,
            "LastUsedAt" INTEGER NULL,
            "ConsumedAt" INTEGER NULL,
            "ConsumedByRunnerId" TEXT NULL,
            "ExpectedRunnerName" TEXT NULL,
            "ReplaceExistingRunner" INTEGER NOT NULL DEFAULT 0,
            "CapabilityProfileJson" TEXT NULL,
            "AllowedPipelinesJson" TEXT NULL
        );
        CREATE INDEX IF NOT EXISTS "IX_runner_registration_tokens_TokenHash" ON "runner_registration_tokens" ("TokenHash");
        CREATE TABLE IF NOT EXISTS "deployment_release_states" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_deployment_release_states" PRIMARY KEY,
            "PipelineId" TEXT NOT NULL,
            "ActiveSlot" TEXT NULL,
            "PreviousSlot" TEXT NULL,
            "LastSuccessfulExecutionId" TEXT NULL,
            "UpdatedAt" INTEGER NOT NULL
        );
        CREATE UNIQUE INDEX IF NOT EXISTS "IX_deployment_release_states_PipelineId" ON "deployment_release_states" ("PipelineId");
        CREATE TABLE IF NOT EXISTS "runner_provisioning_topology_intents" (
            "Id" TEXT NOT NULL CONSTRAINT "PK_runner_provisioning_topology_intents" PRIMARY KEY,
            "TopologyJson" TEXT NOT NULL,
            "CreatedAt" INTEGER NOT NULL
        );
        CREATE INDEX IF NOT EXISTS "IX_runner_provisioning_topology_intents_CreatedAt"
            ON "runner_provisioning_topology_intents" ("CreatedAt");
        """;

    /// <summary>Applies the EF migrations, then the additions of <see cref="ApplyAsync"/>.</summary>
    public static async Task EnsureMigratedAsync(this DeployCenterDbContext db, CancellationToken ct = default)
    {
        // EF migrations run first so the tables they own exist before ApplyAsync checks for them
        // and adds columns and indexes on top.
        await db.Database.MigrateAsync(ct);
        await ApplyAsync(db, ct);
    }

    /// <summary>
    /// Can run on every startup: each schema step is guarded by IF NOT EXISTS, an existence check
    /// or IF EXISTS, so a second run changes no schema, though the notification channel updates run
    /// again each time.
    /// </summary>
    public static async Task ApplyAsync(DeployCenterDbContext db, CancellationToken ct = default)
    {
        if (db.Database.IsNpgsql())
        {
            // Creates the topology intent table with PostgreSQL types (uuid, bigint) and adds the
            // two store_apps columns; ALTER TABLE IF EXISTS turns those into no-ops when
            // store_apps is absent.
            await db.Database.ExecuteSqlRawAsync("""
                CREATE TABLE IF NOT EXISTS "runner_provisioning_topology_intents" (
                    "Id" uuid NOT NULL CONSTRAINT "PK_runner_provisioning_topology_intents" PRIMARY KEY,
                    "TopologyJson" text NOT NULL,
                    "CreatedAt" bigint NOT NULL
                );
                CREATE INDEX IF NOT EXISTS "IX_runner_provisioning_topology_intents_CreatedAt"
                    ON "runner_provisioning_topology_intents" ("CreatedAt");
                ALTER TABLE IF EXISTS "store_apps"
                    ADD COLUMN IF NOT EXISTS "TestChannel" text NULL;
                ALTER TABLE IF EXISTS "store_apps"
                    ADD COLUMN IF NOT EXISTS "discovered_test_channels_json" text NOT NULL DEFAULT '[]';
                """, ct);
            return;
        }
        // Providers other than PostgreSQL and SQLite get no changes from this method.
        if (!db.Database.IsSqlite())
            return;

        await db.Database.ExecuteSqlRawAsync(SqliteScript, ct);

        // 纯新增列迁移放在全新 CREATE TABLE 脚本之后，因为脚本本身已含部分旧版无的列，直接再加会报「duplicate column」。
        foreach (var (table, column, definition) in SqliteColumnAdds)
        {
            // The table check skips entries for tables this database lacks, including ones the
            // script never creates. The column check is needed because SQLite's ADD COLUMN has no
            // IF NOT EXISTS and fails on a duplicate. On a fresh database, entries whose column
            // the script already creates are skipped, while others such as
            // pipeline_triggers.RefPattern are still added.
            if (await TableExistsAsync(db, table, ct) && !await ColumnExistsAsync(db, table, column, ct))
            {
                // Table, column and definition are interpolated from the fixed SqliteColumnAdds
                // array, not from input. SQLite rejects adding a NOT NULL column without a
                // non-null default, which is why every NOT NULL definition in the array carries a
                // DEFAULT that existing rows then take.
                await db.Database.ExecuteSqlRawAsync($"ALTER TABLE \"{table}\" ADD COLUMN \"{column}\" {definition};", ct);
            }
        }

        // Runs after the column loop because older tables only gain ConsumedByRunnerId there;
        // building the index earlier would fail on a missing column.
        if (await TableExistsAsync(db, "runner_registration_tokens", ct))
        {
            await db.Database.ExecuteSqlRawAsync(
                "CREATE INDEX IF NOT EXISTS \"IX_runner_registration_tokens_ConsumedByRunnerId\" ON \"runner_registration_tokens\" (\"ConsumedByRunnerId\");", ct);
        }

        // These statements run on every call, not once, so any channel whose ProjectId is NULL is
        // set disabled each time ApplyAsync runs.
        if (await TableExistsAsync(db, "notification_channels", ct))
        {
            // Existing global channels migrate outside project scope and disabled. This avoids broadcasting
            // historical global secrets/events into every project without an explicit operator review.
            await db.Database.ExecuteSqlRawAsync("UPDATE \"notification_channels\" SET \"IsEnabled\" = 0 WHERE \"ProjectId\" IS NULL;", ct);
            // Among project-scoped channels that share ProjectId and Name, this keeps the row with
            // the smallest Id (compared as text) and turns the rest into disabled global channels.
            // It must precede the unique index below, which cannot be built while duplicates
            // remain. Example: rows a1 and b2 are both in project P and named ops; a1 stays, and
            // b2 gets ProjectId NULL and IsEnabled 0.
            await db.Database.ExecuteSqlRawAsync("UPDATE \"notification_channels\" SET \"ProjectId\" = NULL, \"IsEnabled\" = 0 WHERE \"ProjectId\" IS NOT NULL AND \"Id\" NOT IN (SELECT MIN(\"Id\") FROM \"notification_channels\" WHERE \"ProjectId\" IS NOT NULL GROUP BY \"ProjectId\", \"Name\");", ct);
            await db.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS \"IX_notification_channels_ProjectId_IsEnabled\" ON \"notification_channels\" (\"ProjectId\", \"IsEnabled\");", ct);
            // Partial index: rows with a NULL ProjectId are left out, so global channels,
            // including the demoted duplicates, may share a Name.
            await db.Database.ExecuteSqlRawAsync("CREATE UNIQUE INDEX IF NOT EXISTS \"IX_notification_channels_ProjectId_Name\" ON \"notification_channels\" (\"ProjectId\", \"Name\") WHERE \"ProjectId\" IS NOT NULL;", ct);
        }

        // deployment_executions is not created by the script, so it may be absent. When it is
        // present, the loop above has already added TriggerIdempotencyKey, which this index needs.
        // Keys are unique per pipeline, while NULL keys are excluded and may repeat.
        if (await TableExistsAsync(db, "deployment_executions", ct))
        {
            await db.Database.ExecuteSqlRawAsync("CREATE UNIQUE INDEX IF NOT EXISTS \"IX_deployment_executions_PipelineId_TriggerIdempotencyKey\" ON \"deployment_executions\" (\"PipelineId\", \"TriggerIdempotencyKey\") WHERE \"TriggerIdempotencyKey\" IS NOT NULL;", ct);
        }
    }

    /// <summary>
    /// Counts sqlite_master rows of type table with the given name and returns true when the count
    /// is above zero, so it only works on SQLite. The table name is passed as a parameter, not
    /// spliced into the SQL.
    /// </summary>
    private static async Task<bool> TableExistsAsync(DeployCenterDbContext db, string table, CancellationToken ct)
    {
        var connection = db.Database.GetDbConnection();
        // Remembers whether the caller had the connection open, so the finally block closes only a
        // connection this method opened and leaves an already open connection as it was.
        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            await db.Database.OpenConnectionAsync(ct);
        try
        {
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @table;";
            var param = command.CreateParameter();
            param.ParameterName = "@table";
            param.Value = table;
            command.Parameters.Add(param);
            var result = await command.ExecuteScalarAsync(ct);
            // COUNT(*) comes back boxed; Convert.ToInt64 reads it whatever its exact integer type.
            return Convert.ToInt64(result) > 0;
        }
        finally
        {
            if (!wasOpen)
                await db.Database.CloseConnectionAsync();
        }
    }

    private static async Task<bool> ColumnExistsAsync(DeployCenterDbContext db, string table, string column, CancellationToken ct)
    {
        var connection = db.Database.GetDbConnection();
        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            await db.Database.OpenConnectionAsync(ct);
        try
        {
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM pragma_table_info(@table) WHERE name = @column;";
            var tableParam = command.CreateParameter();
            tableParam.ParameterName = "@table";
            tableParam.Value = table;
            command.Parameters.Add(tableParam);
            var columnParam = command.CreateParameter();
            columnParam.ParameterName = "@column";
            columnParam.Value = column;
            command.Parameters.Add(columnParam);
            var result = await command.ExecuteScalarAsync(ct);
            return Convert.ToInt64(result) > 0;
        }
        finally
        {
            if (!wasOpen)
                await db.Database.CloseConnectionAsync();
        }
    }

    /// <summary>
    /// Each entry holds a table, a column, and the SQLite type clause written after the column name
    /// in ALTER TABLE ADD COLUMN. Entries apply in array order, and each is skipped when its table
    /// is missing or already has the column, so listing a column the script also creates does no
    /// harm. That overlap is how columns also present in SqliteScript, such as
    /// pipeline_jobs.Priority, reach tables created before the script had them.
    /// </summary>
    private static readonly (string Table, string Column, string Definition)[] SqliteColumnAdds =
    {
        ("pipeline_steps", "JobId", "TEXT NULL"),
        ("deployment_step_executions", "JobExecutionId", "TEXT NULL"),
        ("deployment_job_executions", "Version", "INTEGER NOT NULL DEFAULT 0"),
        ("pipeline_jobs", "Priority", "INTEGER NOT NULL DEFAULT 0"),
        ("pipeline_jobs", "PreferredLabelsJson", "TEXT NULL"),
        ("deployment_job_executions", "Priority", "INTEGER NOT NULL DEFAULT 0"),
        ("deployment_job_executions", "PreferredLabelsJson", "TEXT NULL"),
        ("runners", "AllowedPipelinesJson", "TEXT NULL"),
        ("runners", "Role", "TEXT NOT NULL DEFAULT 'execution'"),
        ("runner_registration_tokens", "AllowedPipelinesJson", "TEXT NULL"),
        ("runner_registration_tokens", "Role", "TEXT NOT NULL DEFAULT 'execution'"),
        ("runner_registration_tokens", "ConsumedAt", "INTEGER NULL"),
        ("runner_registration_tokens", "ConsumedByRunnerId", "TEXT NULL"),
        ("runner_registration_tokens", "ExpectedRunnerName", "TEXT NULL"),
        ("runner_registration_tokens", "ReplaceExistingRunner", "INTEGER NOT NULL DEFAULT 0"),
        ("runner_registration_tokens", "CapabilityProfileJson", "TEXT NULL"),
        ("runners", "PerformanceJson", "TEXT NULL"),
        // 触发器计划筛选与运行结果证据；表本身已由 embedded SQL 创建，旧库缺列时在此补上。
        ("pipeline_triggers", "RefPattern", "TEXT NULL"),
        ("pipeline_triggers", "EventFilter", "TEXT NULL"),
        ("deployment_executions", "TriggerKind", "TEXT NULL"),
        ("deployment_executions", "TriggerRef", "TEXT NULL"),
        ("deployment_executions", "TriggerCommitSha", "TEXT NULL"),
        ("deployment_executions", "TriggerEvent", "TEXT NULL"),
        ("deployment_executions", "TriggerIdempotencyKey", "TEXT NULL"),
        ("deployment_executions", "DefinitionSnapshotJson", "TEXT NULL"),
        ("notification_channels", "ProjectId", "TEXT NULL"),
        ("notification_channels", "LastDeliveryAt", "INTEGER NULL"),
        ("notification_channels", "LastDeliverySuccess", "INTEGER NULL"),
        ("notification_channels", "LastDeliveryReceiptJson", "TEXT NULL"),
        // 商店应用分渠道安装（测试渠道）：StoreApps 新增 TestChannel + DiscoveredTestChannelsJson 列
        ("store_apps", "TestChannel", "TEXT NULL"),
        ("store_apps", "DiscoveredTestChannelsJson", "TEXT NOT NULL DEFAULT '[]'"),
    };
}
