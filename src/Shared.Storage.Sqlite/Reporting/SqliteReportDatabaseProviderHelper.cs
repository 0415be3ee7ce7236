/*
 * Builds shared SQL text for clearing one report's rows from a report table in bounded batches.
 */
namespace Shared.Storage.Sqlite.Reporting;

public static class SqliteReportDatabaseProviderHelper
{
    /// <summary>
    /// Table and column names are spliced into the text, so they must come from code. Up to 1000
    /// key values are picked; if keys repeat within a report, more rows than that are deleted.
    /// </summary>
    public static string CollectTableGarbageSql(string tableName, string keyColumnName)
    {
        return $"delete from {tableName} where ReportId = @ReportId and {keyColumnName} in " +
               $"(select {keyColumnName} from {tableName} where ReportId = @ReportId limit 1000)";
    }
}
