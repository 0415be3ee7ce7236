using System.IO;
using Autofac;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.DocumentDb.Sql;

namespace Shared.Storage.Sqlite;

public static class SqliteStorageExtensions
{
    /// <summary>
    /// The connection of the database file in the settings' data folder, which is created if
    /// missing.
    /// </summary>
    public static SqlConnectionInfo GetSqliteConnectionString(
        this IGlobalAppSettingsSnapshot appSettingsSnapshot,
        ISqliteConnectionStringFactory connectionStringFactory,
        DatabaseTypes databaseType,
        string fileName)
    {
        var dataDir = Directory.CreateDirectory(appSettingsSnapshot.DataDir()).FullName;
        return new SqlConnectionInfo(databaseType, connectionStringFactory.Create(Path.Combine(dataDir, fileName)));
    }

    /// <summary>
    /// Registers the connection string factory once, however many report providers call it.
    /// </summary>
    public static void RegisterSqliteStorage(this ContainerBuilder builder)
    {
        builder.RegisterType<SqliteConnectionStringFactory>()
            .As<ISqliteConnectionStringFactory>()
            .IfNotRegistered(typeof(ISqliteConnectionStringFactory))
            .SingleInstance();
    }
}
