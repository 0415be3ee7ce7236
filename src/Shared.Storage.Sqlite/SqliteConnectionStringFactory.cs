/*
 * Builds an SQLite connection string whose data source is the given database file path.
 */
using Microsoft.Data.Sqlite;

namespace Shared.Storage.Sqlite;

public class SqliteConnectionStringFactory : ISqliteConnectionStringFactory
{
    public string Create(string databaseFilePath)
    {
        return new SqliteConnectionStringBuilder { DataSource = databaseFilePath }.ToString();
    }
}
