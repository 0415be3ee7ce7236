// Stand-in for the host's shared library: the database contracts, schema updater and report
// database types that the SQLite storage part registers and fills.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Autofac;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.DocumentDb.Sql;
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.Screenshots.Reporting;
using Oblatix.ManicTime.Shared.Reporting.Sql;

namespace Oblatix.ManicTime.Shared.Databases
{
    public enum DatabaseTypes
    {
        Reporting
    }

    public enum DatabaseUpdateComponents
    {
        ScreenshotReport,
        ActivityReport
    }

    public static class DbVersions
    {
        public static readonly Version V1_0_0_0 = new(1, 0, 0, 0);
    }

    /// <summary>
    /// A table's name and the columns a caller reads and writes.
    /// </summary>
    public record DbTable(string Name, params string[] Columns);

    public record DbQueryParameter(string Name, object Value);
}

namespace Oblatix.ManicTime.Shared.DocumentDb.Sql
{
    public record SqlConnectionInfo(DatabaseTypes DatabaseType, string ConnectionString);

    /// <summary>
    /// A database that SQL runs on, registered by a storage part for one connection.
    /// </summary>
    public interface ISqlDatabase
    {
        SqlConnectionInfo ConnectionInfo { get; }

        DbConnection OpenConnection();
    }
}

namespace Oblatix.ManicTime.Shared.DocumentDb
{
    public interface IDocumentDatabase : ISqlDatabase
    {
    }
}

namespace Oblatix.ManicTime.Shared.DatabaseRegistry
{
    public interface IDatabaseServiceProvider
    {
        void RegisterServices(ContainerBuilder builder);
    }

    /// <summary>
    /// Keys a database service provider in the registry by storage and database name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DatabaseServiceProviderAttribute(string storage, string database) : Attribute
    {
        public string Storage { get; } = storage;
        public string Database { get; } = database;
    }
}

namespace Oblatix.ManicTime.Shared.DatabaseInitialization.Sql
{
    public class SqlScriptDatabaseVersionUpdater(Version version, string script)
    {
        public Version Version { get; } = version;
        public string Script { get; } = script;
    }

    /// <summary>
    /// Applies a component's scripts once, in version order, recording the version reached in the
    /// DatabaseVersion table of the database.
    /// </summary>
    public class DatabaseUpdater(ISqlDatabase database, DatabaseUpdateComponents component, SqlScriptDatabaseVersionUpdater[] updaters)
    {
        /// <summary>
        /// Returns the versions applied now; none where the database is up to date.
        /// </summary>
        public Version[] Update()
        {
            using var connection = database.OpenConnection();
            Execute(connection, "create table if not exists DatabaseVersion (Component text primary key, Version text not null)");
            var current = Execute(connection, "select Version from DatabaseVersion where Component = @Component", true) is string version
                ? Version.Parse(version)
                : new Version(0, 0);
            var pending = updaters.Where(u => u.Version > current).OrderBy(u => u.Version).ToArray();
            foreach (var updater in pending)
            {
                using var transaction = connection.BeginTransaction();
                Execute(connection, updater.Script);
                Execute(connection, "insert or replace into DatabaseVersion (Component, Version) values (@Component, @Version)", false, updater.Version);
                transaction.Commit();
            }
            return pending.Select(u => u.Version).Distinct().ToArray();
        }

        private object Execute(DbConnection connection, string sql, bool scalar = false, Version version = null)
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in new[] { ("@Component", (object)component.ToString()), ("@Version", version?.ToString()) })
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = name;
                parameter.Value = value ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
            return scalar ? command.ExecuteScalar() : command.ExecuteNonQuery();
        }
    }

    public static class DatabaseUpdaterRegistration
    {
        /// <summary>
        /// Registers a DatabaseUpdater for the database that a storage part registered for the
        /// connection.
        /// </summary>
        public static void RegisterDatabaseUpdater(this ContainerBuilder builder, Func<IComponentContext, SqlConnectionInfo> connectionInfo,
            DatabaseUpdateComponents component, params SqlScriptDatabaseVersionUpdater[] updaters)
        {
            builder.Register(c =>
            {
                var info = connectionInfo(c);
                return new DatabaseUpdater(c.Resolve<IEnumerable<ISqlDatabase>>().Last(d => d.ConnectionInfo == info), component, updaters);
            });
        }
    }
}

namespace Oblatix.ManicTime.Shared.Reporting.Sql
{
    /// <summary>
    /// The reporting database, shared by the report providers: the last registered database of the
    /// reporting type.
    /// </summary>
    public class SqlReportingDatabase(IEnumerable<ISqlDatabase> databases) : IDocumentDatabase
    {
        private readonly ISqlDatabase _database = databases.Last(d => d.ConnectionInfo.DatabaseType == DatabaseTypes.Reporting);

        public SqlConnectionInfo ConnectionInfo => _database.ConnectionInfo;

        public DbConnection OpenConnection() => _database.OpenConnection();
    }
}

namespace Oblatix.ManicTime.Shared.Time
{
    /// <summary>
    /// A time with whole seconds.
    /// </summary>
    public readonly struct DateTimeSeconds(DateTime value)
    {
        public DateTime Value { get; } = value.AddTicks(-(value.Ticks % TimeSpan.TicksPerSecond));
    }
}

namespace Oblatix.ManicTime.Shared.Screenshots.Reporting
{
    public enum GetScreenshotsOrderDirection
    {
        Ascending,
        Descending
    }

    /// <summary>
    /// The SQL of the screenshot report that a storage part gives the host.
    /// </summary>
    public interface ISqlScreenshotReportDatabaseProvider
    {
        SqlConnectionInfo ConnectionInfo { get; }
        DbTable ScreenshotTable { get; }
        string GetScreenshotsSql(Time.DateTimeSeconds? fromTime, Time.DateTimeSeconds? toTime, GetScreenshotsOrderDirection? order);
        string GetScreenshotsByIdsSql(DbQueryParameter[] sequenceParameters);
        string DeleteScreenshotsSql(DbQueryParameter[] sequenceParameters);
        string GetEnvironmentSizeSql();
        string GetDatesSql(bool onlyThumbnails);
        string GetFileNamesSql(bool onlyThumbnails);
        string CollectScreenshotGarbageSql();
    }

    /// <summary>
    /// The screenshot report on the reporting database: what the host runs the provider's SQL on.
    /// </summary>
    public class SqlScreenshotReportDatabase(SqlReportingDatabase database, ISqlScreenshotReportDatabaseProvider provider)
    {
        public SqlReportingDatabase Database { get; } = database;
        public ISqlScreenshotReportDatabaseProvider Provider { get; } = provider;
    }
}

namespace Oblatix.ManicTime.Shared.Screenshots.Reporting.Sql
{
    public static class ScreenshotReportTables
    {
        public static DbTable ScreenshotTable(string prefix) => new(prefix + "Screenshot",
            "ReportId", "Sequence", "LocalTime", "UtcTime", "Width", "Height", "ApplicationChanged", "FileName", "FileSize",
            "ThumbnailFileSize", "ChangeId", "Other");
    }
}
