/*
 * Opens SQLite connections from one fixed connection info and registers a single shared instance
 * as the ISqlDatabase.
 */
using System;
using System.Data.Common;
using Autofac;
using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Shared.DocumentDb.Sql;

namespace Shared.Storage.Sqlite.DocumentDb;

/// <summary>
/// The SQLite database of one connection, through which the updaters and the host run their SQL.
/// </summary>
public class SqliteDocumentDatabase : ISqlDatabase
{
    public SqliteDocumentDatabase(SqlConnectionInfo connectionInfo)
    {
        ConnectionInfo = connectionInfo;
    }

    public SqlConnectionInfo ConnectionInfo { get; }

    /// <summary>
    /// Each call opens a new connection, which the caller owns and must dispose.
    /// </summary>
    public DbConnection OpenConnection()
    {
        var connection = new SqliteConnection(ConnectionInfo.ConnectionString);
        connection.Open();
        return connection;
    }
}

public static class SqliteDocumentDatabaseExtensions
{
    public static void RegisterSqliteDocumentDatabase(this ContainerBuilder builder, Func<IComponentContext, SqlConnectionInfo> connectionInfo)
    {
        // The connection info delegate runs once, when the single instance is first resolved.
        builder.Register(c => new SqliteDocumentDatabase(connectionInfo(c)))
            .As<ISqlDatabase>()
            .SingleInstance();
    }
}
