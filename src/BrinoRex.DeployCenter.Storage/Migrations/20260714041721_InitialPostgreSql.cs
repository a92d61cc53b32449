/*
 * Rolls back this migration by dropping 28 tables from the deploy_center schema, one DropTable
 * call per table. EF Core runs Down when the database is migrated back below this migration. It
 * turns each call into a DROP TABLE statement and runs them in the order written.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace BrinoRex.DeployCenter.Storage.Migrations;

/// <inheritdoc />
public partial class InitialPostgreSql : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The calls are sorted alphabetically by table name, so the deployment_* tables go first
        // and users goes last. A table added to this migration needs its own DropTable here, or it
        // stays behind after a rollback.
        migrationBuilder.DropTable(
            name: "deployment_executions",
            schema: "deploy_center");

        // Every call passes the schema explicitly. Without it, the table name would be resolved
        // through the connection's search path instead of deploy_center.
        migrationBuilder.DropTable(
            name: "deployment_job_executions",
            schema: "deploy_center");

        migrationBuilder.DropTable(
            name: "deployment_release_states",
            schema: "deploy_center");

        migrationBuilder.DropTable(
            name: "deployment_step_executions",
            schema: "deploy_center");

        migrationBuilder.DropTable(
            name: "environment_secrets",
            schema: "deploy_center");

        migrationBuilder.DropTable(
            name: "export_blacklists",
            schema: "deploy_center");

        migrationBuilder.DropTable(
            name: "external_identities",
            schema: "deploy_center");

        migrationBuilder.DropTable(
            name: "notification_channels",
            schema: "deploy_center");

        migrationBuilder.DropTable(
            name: "pipeline_jobs",
            schema: "deploy_center");

        migrationBuilder.DropTable(
            name: "pipeline_steps",
            schema: "deploy_center");

        migrationBuilder.DropTable(
            name: "pipeline_triggers",
            schema: "deploy_center");

        migrationBuilder.DropTable(
            name: "pipelines",
            schema: "deploy_center");

        // As with the pipeline tables above, project_environments comes before projects only
        // because its name sorts first.
        migrationBuilder.DropTable(
            name: "project_environments",
            schema: "deploy_center");

        migrationBuilder.DropTable(
            name: "projects",
            schema: "deploy_center");

        migrationBuilder.DropTable(
            name: "publishers",
            schema: "deploy_center");

        migrationBuilder.DropTable(
            name: "roles",
            schema: "deploy_center");

        migrationBuilder.DropTable(
            name: "runner_registration_tokens",
            schema: "deploy_center");

        migrationBuilder.DropTable(
            name: "runners",
            schema: "deploy_center");

        migrationBuilder.DropTable(
            name: "service_monitors",
            schema: "deploy_center");

        migrationBuilder.DropTable(
            name: "step_template_versions",
            schema: "deploy_center");

        migrationBuilder.DropTable(
            name: "step_templates",
            schema: "deploy_center");

        // Table names must match the database exactly, since each one is emitted verbatim into the
        // generated SQL.
        migrationBuilder.DropTable(
            name: "store_account_credentials",
            schema: "deploy_center");

        migrationBuilder.DropTable(
            name: "store_accounts",
            schema: "deploy_center");

        migrationBuilder.DropTable(
            name: "store_apps",
            schema: "deploy_center");

        migrationBuilder.DropTable(
            name: "store_jobs",
            schema: "deploy_center");

        migrationBuilder.DropTable(
            name: "store_releases",
            schema: "deploy_center");

        migrationBuilder.DropTable(
            name: "user_roles",
            schema: "deploy_center");

        // After this last drop the deploy_center schema itself remains, because no DropSchema
        // operation follows.
        migrationBuilder.DropTable(
            name: "users",
            schema: "deploy_center");
    }
}
