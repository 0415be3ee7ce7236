/*
 * Builds a container on a fresh temporary data folder, lets the updater create the schema, stores
 * the example report and then runs the activity and entity report providers' SQL on one open
 * SQLite connection. xUnit creates a new instance for each test, so every test gets its own
 * database file and can delete or insert rows freely. Rows and Execute return or run a statement's
 * results, with each row's columns joined by " | ", which is the form the assertions compare.
 * Dispose closes the connection, clears the SQLite pools and only then deletes the folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autofac;
using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DatabaseInitialization.Sql;
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.Sql;
using Oblatix.ManicTime.Shared.Reporting.CommonQueries;
using Oblatix.ManicTime.Shared.Time;
using ReportDatabase;
using Shared.Storage.Sqlite.Reporting;
using Xunit;
using static ReportDatabase.ActivityReportHost;
using Filter = Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader.ActivityStatusFilter;

namespace Tests;

/// <summary>
/// The activity report's SQL on a database file whose schema the part's own scripts create, holding
/// the report that the example stores.
/// </summary>
public class ActivityReportTests : IDisposable
{
    /// <summary>
    /// A new folder per instance; paths.dataDir points here, so the database file lands inside it
    /// and Dispose can remove it.
    /// </summary>
    private readonly string _dataDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly IContainer _container;
    private readonly DbConnection _connection;
    private readonly ISqlActivityReportDatabaseProvider _sql;
    private readonly ISqlEntityReportDatabaseProvider _entities;
    /// <summary>
    /// Binds ReportId to 1; most statements below filter on it.
    /// </summary>
    private static readonly DbQueryParameter Report = new("ReportId", 1);

    public ActivityReportTests()
    {
        var builder = new ContainerBuilder();
        // Defaults starts empty and Update returns a copy, so only the data folder is set in the
        // snapshot the registrations resolve.
        builder.RegisterInstance(new GlobalAppSettings().Defaults.Update("paths.dataDir", _dataDir)).As<IGlobalAppSettingsSnapshot>();
        Register(builder);
        _container = builder.Build();
        // The folder is new, so the stored version starts at 0.0 and every script applies; the
        // count is the number of distinct versions applied now.
        Assert.Equal(10, _container.Resolve<DatabaseUpdater>().Update().Length);
        _sql = _container.Resolve<ISqlActivityReportDatabaseProvider>();
        _entities = _container.Resolve<ISqlEntityReportDatabaseProvider>();
        // A second connection on the same connection string, kept open for the whole test; the
        // updater disposed its own.
        _connection = new SqliteConnection(_sql.ConnectionInfo.ConnectionString);
        _connection.Open();
        StoreReport(_connection, _sql, _entities);
    }

    public void Dispose()
    {
        _connection.Dispose();
        _container.Dispose();
        // Pooled SQLite connections can keep the file open after Dispose, so the folder delete
        // could fail without this.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dataDir, true);
    }

    /// <summary>
    /// The by-hour table key with its From/To parameter pair; the values themselves come from
    /// DecemberParameters when the statement runs.
    /// </summary>
    private static readonly Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> December = new()
    {
        [new TableHourQueryKey(ActivityReportTimeGrouping.ByHour, "")] = [Tuple.Create(new DbQueryParameter("From", "2026-12-01"), new DbQueryParameter("To", "2027-01-01"))]
    };

    private static readonly DbQueryParameter[] DecemberParameters = [new("From", "2026-12-01"), new("To", "2027-01-01")];

    /// <summary>
    /// Keeps each row's second column, the activity id, and sorts the ids so that the statement's
    /// row order does not matter.
    /// </summary>
    private string[] ActivityIds(DateTime from, DateTime to, Filter filter) => _connection.Rows(
            _sql.GetActivitiesSql(["R"], from, to, null, filter), new("R", 1), new("FromHour", from), new("ToHour", to), new("FromTime", from), new("ToTime", to))
        .Select(r => r.Split(" | ")[1]).Order().ToArray();

    /// <summary>
    /// Ordered by Hour, then CommonId, so the expected arrays can be compared in a fixed order.
    /// </summary>
    private string[] GroupTimes(ActivityReportTimeTableRule rule) =>
        _connection.Rows($"select Hour, CommonId, TotalSeconds from {_sql.GroupTimeTable(rule, 0).Name} order by Hour, CommonId");

    [Fact]
    public void ActivityReportAnswersActivitiesAndTimes()
    {
        // Activity 4 also lies in this range (it starts on 2026-12-09), but it is the draft, so
        // ExcludeDrafts drops it.
        Assert.Equal(["1", "2", "3"], ActivityIds(new DateTime(2026, 12, 7), new DateTime(2026, 12, 10), Filter.ExcludeDrafts));
        // 12600 seconds is the sum of the two groups below: 10800 + 1800.
        Assert.Equal(["12600"], _connection.Rows(_sql.GetTotalHoursSql([1], 0, December, null, null, new DayStartShift(0)), DecemberParameters));
        Assert.Equal(["11 | 10800", "12 | 1800"], _connection.Rows(_sql.GetTopGroupsSql([1], [0], 5, December, null, null, new DayStartShift(0), null), DecemberParameters));
    }

    [Fact]
    public void EntityReportAnswersGroupsListsAndEnvironments()
    {
        Assert.Equal(["2 | Browser"], _connection.Rows(_entities.GetGroupsSql(["GroupId", "Name"], [2], null, null), Report));
        Assert.Equal(["1 | Editor"], _connection.Rows(_entities.GetGroupsSql(["GroupId", "Name"], null, ["h-editor"], [1]), Report));
        Assert.Equal(["1 | 1 | 0"], _connection.Rows(_entities.GetGroupListItemsForGroupListsContainingGroupIdsSql(["G"]), Report, new("G", 1)));
        Assert.Equal(["11 | Linux"], _connection.Rows(_entities.GetCommonGroupsOperatingSystemSql([11])));
        _connection.Execute(_sql.DeleteActivitySql(), Report, new("ActivityId", 2));
        _connection.Execute(_sql.DeleteActivitySql(), Report, new("ActivityId", 4));
        // Deleting activities 2 and 4 leaves group 2 with no activity pointing at it.
        Assert.Equal(["2"], _connection.Rows(_entities.GetUnreferencedGroupsSql(), Report));
        // Another prefix names other tables.
        _connection.Execute("create table Xr_Group (GroupId, ReportId); create table Xr_Activity (GroupId, ReportId); insert into Xr_Group values (5, 1)");
        Assert.Equal(["5"], _connection.Rows(new SqliteEntityReportDatabaseProvider("Xr_").GetUnreferencedGroupsSql(), Report));
    }

    [Fact]
    public void ShortRangesUseTheHourTableAndStatusFiltersApply()
    {
        var (from, to) = (new DateTime(2026, 11, 1), new DateTime(2026, 12, 31));
        Assert.Equal(["1", "2", "3", "4", "5"], ActivityIds(from, to, Filter.All));
        // Activity 4 is the only draft, which is why ExcludeDrafts answered 1, 2, 3.
        Assert.Equal(["4"], ActivityIds(from, to, Filter.OnlyDrafts));
        // The hour table only knows the hours an activity has rows for.
        _connection.Execute("delete from Ar_ActivityByHour where ActivityId = 4");
        // Activity 4 is still in Ar_Activity, yet the short range no longer finds it, so this
        // range is answered from the hour table.
        Assert.Equal(["1", "2", "3"], ActivityIds(new DateTime(2026, 12, 7), new DateTime(2026, 12, 10), Filter.All));
        // Takes only the first character of the row, which is the id here because the ids are
        // single digits.
        Assert.Equal(["3"], _connection.Rows(_sql.GetFirstOrLastActivitySql(false, new FirstActivityOrder(ActivityField.EndTime)), Report).Select(r => r[..1]));
    }

    /// <summary>
    /// Group 11 has 7200 on Monday Dec 7 and 3600 at 02:00 on Wednesday Dec 9. A shift of 4 moves
    /// that 02:00 hour back to Tuesday Dec 8. With weeks starting on Wednesday, Dec 7 belongs to
    /// the week of Dec 2 and Dec 9 starts a new week. After the shift, Dec 8 also falls in the week
    /// of Dec 2, giving 7200 + 3600 = 10800.
    /// </summary>
    [Theory]
    [InlineData(ReportQueries.GroupByTime.Day, DayOfWeek.Monday, 0, "11 | 2026-12-07 | 7200", "11 | 2026-12-09 | 3600")]
    [InlineData(ReportQueries.GroupByTime.Day, DayOfWeek.Monday, 4, "11 | 2026-12-07 | 7200", "11 | 2026-12-08 | 3600")]
    [InlineData(ReportQueries.GroupByTime.Week, DayOfWeek.Wednesday, 0, "11 | 2026-12-02 | 7200", "11 | 2026-12-09 | 3600")]
    [InlineData(ReportQueries.GroupByTime.Week, DayOfWeek.Wednesday, 4, "11 | 2026-12-02 | 10800")]
    public void DayStartShiftMovesEarlyHoursToThePreviousDay(ReportQueries.GroupByTime groupBy, DayOfWeek firstDay, int shift, params string[] expected)
    {
        Assert.Equal(expected, _connection.Rows(_sql.GetTotalSecondsByReportDaySql([1], [11], 0, December, groupBy, firstDay, null, new DayStartShift(shift)), DecemberParameters));
    }

    [Fact]
    public void TrimmingBeforeAMinimumTimeKeepsTheYearlyTotalsInStep()
    {
        // A Sunday hour, which the yearly rows keep as day 7.
        _connection.Insert(_sql.GroupTimeTable(ByHour, 0), 1, "2026-12-06 08:00:00", 12, 1800);
        // The same 1800 seconds for group 12 in the yearly table; once the Dec 6 hour is trimmed,
        // this row drops to zero and is deleted.
        _connection.Insert(_sql.GroupTimeTable(ByYear, 0), 1, "2026-01-01 08:00:00", 7, 12, 1800);
        // minTime is the cutoff; minTimeYear is the start of the year the yearly rows are stored
        // under.
        DbQueryParameter[] min = [Report, new("minTime", "2026-12-07 10:00:00"), new("minTimeYear", "2026-01-01 00:00:00")];

        // The yearly totals are reduced while the older hour rows still exist; only after that are
        // the zero rows, the day rows and the activity rows before minTime removed.
        foreach (var sql in new[] { _sql.UpdateReportGroupTypeByYearBeforeMinTimeSql(0), _sql.DeleteGroupTimesByYearWhereTotalSecondsZeroSql(0),
                     _sql.DeleteGroupTimesByYearBeforeMinTimeSql(0), _sql.DeleteGroupTimesByDayBeforeMinTimeSql(0),
                     _sql.DeleteActivityWhereEndTimeBeforeMinTimeSql(), _sql.UpdateActivityWhereStartTimeBeforeMinTimeSql(),
                     _sql.DeleteActivityByHourWhereEndTimeBeforeMinTimeSql() })
            _connection.Execute(sql, min);

        Assert.Equal(["2026-01-01 02:00:00 | 11 | 3600", "2026-01-01 10:00:00 | 11 | 3600", "2026-01-01 11:00:00 | 12 | 1800"], GroupTimes(ByYear));
        Assert.Equal(["2026-12-07 10:00:00 | 11 | 3600", "2026-12-07 11:00:00 | 12 | 1800", "2026-12-09 02:00:00 | 11 | 3600"], GroupTimes(ByHour));
        // Activity 5 is gone, and every remaining start is at or after minTime.
        Assert.Equal(["1 | 2026-12-07 10:00:00 | 2026-12-07 10:00:00", "2 | 2026-12-07 11:00:00 | 2026-12-07 11:00:00", "3 | 2026-12-09 02:00:00 | 2026-12-09 02:00:00",
            "4 | 2026-12-09 10:00:00 | 2026-12-09 10:00:00"], _connection.Rows("select ActivityId, StartLocalTime, StartUtcTime from Ar_Activity order by ActivityId"));
        Assert.Equal(["2026-12-07 10:00:00", "2026-12-07 11:00:00", "2026-12-09 02:00:00", "2026-12-09 10:00:00", "2026-12-09 11:00:00"],
            _connection.Rows("select Hour from Ar_ActivityByHour order by Hour"));
    }

    [Fact]
    public void GroupTimesMergeDuplicatesBeforeMovingToAnotherGroup()
    {
        // Gives group 12 a row in the same hour as group 11's 3600 row, so moving 11 to 12 would
        // produce two rows for one hour.
        _connection.Insert(_sql.GroupTimeTable(ByHour, 0), 1, "2026-12-07 10:00:00", 12, 600);
        DbQueryParameter[] ids = [Report, new("OldCommonId", 11), new("NewCommonId", 12)];

        // The duplicate lists the hour, then the old group's seconds and the new group's seconds.
        var duplicate = Assert.Single(_connection.Rows(_sql.GetGroupTimeDuplicatesSql(ByHour, 0), ids));
        Assert.Equal("2026-12-07 10:00:00 | 3600 | 600", duplicate);
        // Writes the combined total into group 12's row: 3600 + 600 = 4200.
        var merge = _sql.UpdateGroupTimeQuery(ByHour, 0, 4200, 1, new DateTime(2026, 12, 7, 10, 0, 0), null, 12);
        _connection.Execute(merge.Sql);
        // Deletes group 11's row for that hour; the suffix 1 gives the parameter names ReportId1,
        // Hour1 and CommonId1.
        _connection.Execute(_sql.DeleteGroupTimeSql(ByHour, 0, 1), new("ReportId1", 1), new("Hour1", "2026-12-07 10:00:00"), new("CommonId1", 11));
        // With the collision gone, the remaining rows of group 11 move to 12, so every row ends up
        // under 12.
        _connection.Execute(_sql.MoveGroupTimesSql(ByHour, 0), ids);

        Assert.Equal(["2026-11-10 10:00:00 | 12 | 3600", "2026-12-07 09:00:00 | 12 | 3600", "2026-12-07 10:00:00 | 12 | 4200",
            "2026-12-07 11:00:00 | 12 | 1800", "2026-12-09 02:00:00 | 12 | 3600"], GroupTimes(ByHour));
    }

    /// <summary>
    /// Every statement of both providers, with each parameter bound, runs on the schema of an empty
    /// report.
    /// </summary>
    [Fact]
    public void EveryStatementRunsOnTheSchema()
    {
        // Two keys, so the statements take both the by-hour and the by-year branch; the values are
        // null because only the SQL's validity is checked.
        var hourQuery = new Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]>
        {
            [new TableHourQueryKey(ActivityReportTimeGrouping.ByHour, "")] = [Tuple.Create(new DbQueryParameter("A", null), new DbQueryParameter("B", null))],
            [new TableHourQueryKey(ActivityReportTimeGrouping.ByYear, "-")] = [Tuple.Create(new DbQueryParameter("C", null), new DbQueryParameter("D", null))]
        };
        // Picks an argument by type and, for some types, by name. A bool gets false only when the
        // parameter is named filter. A type it does not know throws, so the test fails with that
        // type's name rather than passing silently.
        object Argument(Type type, string name) => type switch
        {
            _ when type == typeof(bool) => name != "filter",
            _ when type == typeof(string) => name == "entityName" ? "Group" : name.EndsWith("Column") && name != "hourColumn" ? null : name == "hourColumn" ? "Hour" : "P",
            _ when type == typeof(byte) => (byte)3,
            _ when type == typeof(int) || type == typeof(int?) => 1,
            _ when type == typeof(DateTime) || type == typeof(DateTime?) => new DateTime(2026, 12, 7),
            _ when type == typeof(DayStartShift) => new DayStartShift(4),
            _ when type == typeof(DayOfWeek) => DayOfWeek.Monday,
            _ when type == typeof(DayOfWeek[]) => new[] { DayOfWeek.Monday },
            _ when type == typeof(byte[]) => new byte[] { 0, 3 },
            _ when type == typeof(IReadOnlySet<byte>) => new HashSet<byte> { 0, 3 },
            _ when type == typeof(ActivityReportTimeTableRule) => ByYear,
            _ when type == typeof(FirstActivityOrder) => new FirstActivityOrder(ActivityField.EndTime),
            _ when type == typeof(ReportQueries.GroupByTime) => ReportQueries.GroupByTime.Month,
            _ when type == typeof(ActivityReader.EnumerateActivitiesOrder) => new ActivityReader.EnumerateActivitiesOrder(
                ActivityReader.EnumerateActivitiesOrderField.ActivityEndTime, ActivityReader.EnumerateActivitiesOrderDirection.Descending),
            _ when type == typeof(Filter) => Filter.OnlyDrafts,
            _ when type == typeof(DbQueryParameter[]) => new[] { new DbQueryParameter("P", null) },
            _ when type == hourQuery.GetType() => hourQuery,
            _ when type.IsAssignableFrom(typeof(HashSet<int>)) => new HashSet<int> { 1 },
            _ when type.IsAssignableFrom(typeof(int[])) => new[] { 1 },
            _ when type.IsAssignableFrom(typeof(string[])) => name == "columns" ? ["Key", "Name"] : new[] { "P" },
            _ => throw new InvalidOperationException(type.Name)
        };
        // Empties every table, so the statements run on the schema of an empty report.
        foreach (var table in _connection.Rows("select name from sqlite_master where type = 'table'"))
            _connection.Execute($"delete from {table}");
        // Only methods declared on the provider's own class that return string or DbQuery are
        // invoked; inherited ones are skipped.
        foreach (var provider in new object[] { _sql, _entities })
        foreach (var method in provider.GetType().GetMethods().Where(m => m.DeclaringType == provider.GetType() && (m.ReturnType == typeof(string) || m.ReturnType == typeof(DbQuery))))
        {
            var result = method.Invoke(provider, method.GetParameters().Select(p => Argument(p.ParameterType, p.Name)).ToArray());
            var sql = result as string ?? ((DbQuery)result).Sql;
            // Column and predicate fragments run as a select's column.
            sql = Regex.IsMatch(sql, @"^\s*(select|insert|update|delete|with)", RegexOptions.IgnoreCase) ? sql : $"select {sql} from Ar_ApplicationByDay";
            // Binds each distinct @name found in the SQL to 1, so every statement's parameters are
            // satisfied.
            var parameters = Regex.Matches(sql, @"@(\w+)").Select(m => m.Groups[1].Value).Distinct().Select(n => new DbQueryParameter(n, 1)).ToArray();
            // Record.Exception captures the error, so the assertion's message can name the method
            // that failed.
            var exception = Record.Exception(() => _connection.Rows(sql, parameters));
            Assert.True(exception == null, $"{method.Name}: {exception?.Message}");
        }
    }
}
