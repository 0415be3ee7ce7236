/*
 * Registers the SQLite services for the screenshot report database with Autofac. The document
 * database and the database updater both read their connection from
 * ISqlScreenshotReportDatabaseProvider, so the provider singleton registered here supplies one
 * connection to both.
 */
using Autofac;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.DatabaseInitialization.Sql;
using Oblatix.ManicTime.Shared.DatabaseRegistry;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.DocumentDb.Sql;
using Oblatix.ManicTime.Shared.Reporting.Sql;
using Oblatix.ManicTime.Shared.Screenshots.Reporting;
using Shared.Storage.Sqlite.DocumentDb;

namespace Shared.Storage.Sqlite.Screenshots.Reporting;

[DatabaseServiceProvider("SQLite", "ScreenshotReport")]
public class SqliteScreenshotReportDatabaseServiceProvider: IDatabaseServiceProvider
{
    public void RegisterServices(ContainerBuilder builder)
    {
        builder.RegisterSqliteStorage();

        // The lambda runs at resolve time, so the provider may be registered later in this method.
        builder.RegisterSqliteDocumentDatabase(
            c => c.Resolve<ISqlScreenshotReportDatabaseProvider>().ConnectionInfo);

        // IfNotRegistered skips this registration when another one already exists, keeping a
        // single SqlReportingDatabase instance.
        builder.RegisterType<SqlReportingDatabase>()
            .IfNotRegistered(typeof(SqlReportingDatabase))
            .AsSelf()
            .As<IDocumentDatabase>().SingleInstance();
        builder.RegisterType<SqlScreenshotReportDatabase>()
            .SingleInstance();
        builder.RegisterType<SqliteScreenshotReportDatabaseProvider>()
            .AsSelf()
            .As<ISqlScreenshotReportDatabaseProvider>()
            .SingleInstance();
        
        // The creation script gets {tablePrefix} replaced with Sr_ before the updater runs it, so
        // the tables it creates match the names the provider's SQL uses.
        builder.RegisterDatabaseUpdater(
            c => c.Resolve<ISqlScreenshotReportDatabaseProvider>().ConnectionInfo,
            DatabaseUpdateComponents.ScreenshotReport,
            new SqlScriptDatabaseVersionUpdater(
                DbVersions.V1_0_0_0,
                ScreenshotReportDbScripts.V1_0_0_0.Replace("{tablePrefix}", SqliteScreenshotReportDatabaseProvider.TablePrefix ))
        );
    }
}
