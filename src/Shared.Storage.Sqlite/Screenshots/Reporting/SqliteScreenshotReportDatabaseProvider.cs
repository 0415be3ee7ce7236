/*
 * Supplies the connection details and SQL text for the screenshot report table, which lives in the
 * reports database under the Sr_ table prefix. The constructor resolves the connection once from
 * the app settings. The query builders are string functions that scope every statement to
 * @ReportId and leave parameter values to the caller.
 */
using System.Linq;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.DocumentDb.Sql;
using Oblatix.ManicTime.Shared.Screenshots.Reporting;
using Oblatix.ManicTime.Shared.Screenshots.Reporting.Sql;
using Oblatix.ManicTime.Shared.Time;
using Shared.Storage.Sqlite.Reporting;

namespace Shared.Storage.Sqlite.Screenshots.Reporting;

public class SqliteScreenshotReportDatabaseProvider : ISqlScreenshotReportDatabaseProvider
{
    /// <summary>
    /// The same prefix is substituted into the creation script at registration, so table names
    /// there and in these queries match.
    /// </summary>
    public static readonly string TablePrefix = "Sr_";

    public SqliteScreenshotReportDatabaseProvider(
        IGlobalAppSettingsSnapshot appSettingsSnapshot,
        ISqliteConnectionStringFactory connectionStringFactory)
    {
        ConnectionInfo = appSettingsSnapshot.GetSqliteConnectionString(
            connectionStringFactory,
            DatabaseTypes.Reporting,
            "ManicTimeReports.db");

        // Built from the same prefix, so the table description and the hand-written SQL below name
        // the same table.
        ScreenshotTable = ScreenshotReportTables.ScreenshotTable(TablePrefix);
    }

    public SqlConnectionInfo ConnectionInfo { get; }

    public DbTable ScreenshotTable { get; }

    public string GetScreenshotsSql(
        DateTimeSeconds? fromTime,
        DateTimeSeconds? toTime,
        GetScreenshotsOrderDirection? order)
    {
        // A null bound drops its filter and a null order leaves row order to SQLite. With both
        // bounds and Descending the tail reads "and LocalTime <= @ToTime and LocalTime >=
        // @FromTime order by LocalTime  desc".
        return "select Sequence, LocalTime, UtcTime, Width, Height, ApplicationChanged, FileName, FileSize," +
               " ThumbnailFileSize, ChangeId, Other from " + TablePrefix + "Screenshot where ReportId = @ReportId " +
               (toTime != null ? "and LocalTime <= @ToTime " : string.Empty) +
               (fromTime != null ? "and LocalTime >= @FromTime " : string.Empty) +
               (order != null ? "order by LocalTime " + (order == GetScreenshotsOrderDirection.Ascending ? "" : " desc") : string.Empty);
    }

    public string GetScreenshotsByIdsSql(DbQueryParameter[] sequenceParameters)
    {
        // Each parameter becomes one placeholder: parameters named s0 and s1 give "Sequence in
        // (@s0, @s1)", so their values must be bound under those names.
        return "select Sequence, LocalTime, UtcTime, Width, Height, ApplicationChanged, FileName, FileSize, " +
               "ThumbnailFileSize, ChangeId, Other from " + TablePrefix + "Screenshot where ReportId = @ReportId and" +
               " Sequence in (" + string.Join(", ", sequenceParameters.Select(p => "@" + p.Name)) + ")";
    }

    public string DeleteScreenshotsSql(DbQueryParameter[] sequenceParameters)
    {
        // Builds the same placeholder list as the lookup by ids, limited to the current report.
        return $"delete from {TablePrefix}Screenshot " +
               $"where ReportId = @ReportId and " +
               $"Sequence in ({string.Join(", ", sequenceParameters.Select(p => "@" + p.Name))})";
    }

    public string GetEnvironmentSizeSql()
    {
        // SQL sum over no matching rows returns NULL, not 0, so an empty report yields a null
        // total.
        return $"select sum(FileSize+ThumbnailFileSize) as TotalSize from {TablePrefix}Screenshot where ReportId = @ReportId";
    }

    public string GetDatesSql(bool onlyThumbnails)
    {
        // date(LocalTime) gives YYYY-MM-DD text, and distinct returns one row per day; with
        // onlyThumbnails, rows with a zero thumbnail size are skipped.
        return $"select distinct date(LocalTime) as Date from {TablePrefix}Screenshot where ReportId = @ReportId" +
               (onlyThumbnails ? " and ThumbnailFileSize > 0" : "");
    }

    public string GetFileNamesSql(bool onlyThumbnails)
    {
        // @Date is compared with date(LocalTime), so it must use the same YYYY-MM-DD form that the
        // dates query returns.
        return $"select FileName from {TablePrefix}Screenshot where ReportId = @ReportId and date(LocalTime) = @Date" +
               (onlyThumbnails ? " and ThumbnailFileSize > 0" : "");
    }

    public string CollectScreenshotGarbageSql()
    {
        // Sequence is the batch key, so each run removes up to 1000 screenshot rows of the report.
        return SqliteReportDatabaseProviderHelper.CollectTableGarbageSql($"{TablePrefix}Screenshot", "Sequence");
    }
}
