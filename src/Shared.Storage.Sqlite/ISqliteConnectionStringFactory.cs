namespace Shared.Storage.Sqlite;

public interface ISqliteConnectionStringFactory
{
    /// <summary>
    /// The connection string of the SQLite database in the given file.
    /// </summary>
    string Create(string databaseFilePath);
}
