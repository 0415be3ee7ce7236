// Does the host's part for the SQLite report storage: usage: ReportDatabase <data folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autofac;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DatabaseInitialization.Sql;
using Oblatix.ManicTime.Shared.DatabaseRegistry;
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.Sql;
using Oblatix.ManicTime.Shared.Reporting.CommonQueries;
using Oblatix.ManicTime.Shared.Screenshots.Reporting;
using Oblatix.ManicTime.Shared.Time;
using ReportDatabase;
using Shared.Storage.Sqlite.Screenshots.Reporting;

var builder = new ContainerBuilder();
// Sets the data folder key that DataDir reads to the full path of the first argument and offers
// the values as the settings snapshot; with no argument, args[0] throws before anything is
// registered.
builder.RegisterInstance(new GlobalAppSettings().Defaults.Update("paths.dataDir", Path.GetFullPath(args[0]))).As<IGlobalAppSettingsSnapshot>();
// The host's database registry: each provider found by its attribute registers its services.
foreach (var type in typeof(SqliteScreenshotReportDatabaseServiceProvider).Assembly.GetTypes()
             .Where(t => t.GetCustomAttributes(typeof(DatabaseServiceProviderAttribute), false).Length > 0))
    ((IDatabaseServiceProvider)Activator.CreateInstance(type)!).RegisterServices(builder);
ActivityReportHost.Register(builder);
// Declared with using, so the container and what it owns are disposed when the program ends.
using var container = builder.Build();

foreach (var updater in container.Resolve<IEnumerable<DatabaseUpdater>>())
{
    var applied = updater.Update();
    Console.WriteLine("schema versions applied: " + (applied.Length == 0 ? "none" : string.Join(", ", applied.AsEnumerable())));
}

// The provider only builds SQL text; the queries below run on the connection of Database, the last
// registered database of the reporting type.
var screenshots = container.Resolve<SqlScreenshotReportDatabase>();
var sql = screenshots.Provider;
Console.WriteLine("database file: " + sql.ConnectionInfo.ConnectionString);
using var connection = screenshots.Database.OpenConnection();
// ReportId 1 is bound to the screenshot queries below, while the fourth row belongs to report 2.
var report = new DbQueryParameter("ReportId", 1);
// Emptying the table first lets each run start from the same four rows instead of adding to the
// previous run's.
connection.Execute("delete from " + sql.ScreenshotTable.Name);
// ReportId, Sequence, LocalTime, UtcTime, Width, Height, ApplicationChanged, FileName, FileSize, ThumbnailFileSize, ChangeId, Other
connection.Insert(sql.ScreenshotTable, 1, 1, "2026-12-10 09:00:00", "2026-12-10 08:00:00", 1920, 1080, 1, "a.jpg", 1000, 100, 1, null);
connection.Insert(sql.ScreenshotTable, 1, 2, "2026-12-10 10:00:00", "2026-12-10 09:00:00", 1920, 1080, 0, "b.jpg", 2000, 0, 2, null);
connection.Insert(sql.ScreenshotTable, 1, 3, "2026-12-11 11:00:00", "2026-12-11 10:00:00", 1920, 1080, 0, "c.jpg", 3000, 0, 3, null);
connection.Insert(sql.ScreenshotTable, 2, 1, "2026-12-10 09:30:00", "2026-12-10 08:30:00", 800, 600, 0, "other.jpg", 500, 50, 1, null);

// Prints the title, then each row on its own line indented by two spaces, e.g. title x with rows a
// and b gives x:, then a, then b.
void Print(string title, string[] rows) => Console.WriteLine($"{title}:{Environment.NewLine}  {string.Join(Environment.NewLine + "  ", rows)}");

var from = new DbQueryParameter("FromTime", "2026-12-10 10:00:00");
var to = new DbQueryParameter("ToTime", "2026-12-11 11:00:00");
// The same bounds go in twice: as DateTimeSeconds, with any fraction of a second dropped, for the
// provider to build the SQL from, and as the FromTime and ToTime values bound when it runs.
var fromTime = new DateTimeSeconds(new DateTime(2026, 12, 10, 10, 0, 0));
var toTime = new DateTimeSeconds(new DateTime(2026, 12, 11, 11, 0, 0));
Print("screenshots 12-10 10:00 to 12-11 11:00, ascending", connection.Rows(sql.GetScreenshotsSql(fromTime, toTime, GetScreenshotsOrderDirection.Ascending), report, from, to));
// The end time is null here, so only ReportId and FromTime are bound.
Print("screenshots from 12-10 10:00, descending", connection.Rows(sql.GetScreenshotsSql(fromTime, null, GetScreenshotsOrderDirection.Descending), report, from));
// The names of these parameters go into the SQL the provider builds, and the same array, spread
// after ReportId, carries their values.
DbQueryParameter[] ids = [new("Sequence1", 1), new("Sequence3", 3)];
Print("screenshots 1 and 3", connection.Rows(sql.GetScreenshotsByIdsSql(ids), [report, .. ids]));
Print("dates", connection.Rows(sql.GetDatesSql(false), report));
Print("dates with thumbnails", connection.Rows(sql.GetDatesSql(true), report));
Print("files of 2026-12-10", connection.Rows(sql.GetFileNamesSql(false), report, new DbQueryParameter("Date", "2026-12-10")));
Print("thumbnails of 2026-12-10", connection.Rows(sql.GetFileNamesSql(true), report, new DbQueryParameter("Date", "2026-12-10")));
Print("environment size", connection.Rows(sql.GetEnvironmentSizeSql(), report));
// Builds the delete from the first parameter alone and binds just that one with ReportId, so only
// sequence 1 of report 1 is named.
connection.Execute(sql.DeleteScreenshotsSql([ids[0]]), report, ids[0]);
// This select has no filter, so rows of every report are listed.
Print("after deleting screenshot 1", connection.Rows("select ReportId, Sequence from " + sql.ScreenshotTable.Name));
// Repeats the collection while it returns a count above zero and stops at the first pass that
// returns zero.
while (connection.Execute(sql.CollectScreenshotGarbageSql(), report) > 0)
{
}
Print("after collecting report 1", connection.Rows("select ReportId, Sequence from " + sql.ScreenshotTable.Name));

var activities = container.Resolve<ISqlActivityReportDatabaseProvider>();
var entities = container.Resolve<ISqlEntityReportDatabaseProvider>();
// In LIKE an underscore matches any one character, so the escape makes the pattern match only
// names that start with Ar and an underscore, not e.g. Arx; rows are deleted and the tables kept.
foreach (var table in connection.Rows("select name from sqlite_master where type = 'table' and name like 'Ar\\_%' escape '\\'"))
    connection.Execute("delete from " + table);
ActivityReportHost.StoreReport(connection, activities, entities);
// The list names R1, and the parameter bound with each activities query gives R1 the value 1.
string[] reports = ["R1"];
var r1 = new DbQueryParameter("R1", 1);
var order = new ActivityReader.EnumerateActivitiesOrder(ActivityReader.EnumerateActivitiesOrderField.ActivityStartTime, ActivityReader.EnumerateActivitiesOrderDirection.Ascending);
// Keeps columns 2 to 5 and 10 to 12 of each row split at " | ", e.g. c0 | … | c12 becomes c1 | c2
// | c3 | c4 | c9 | c10 | c11; a shorter row keeps what it has, since Skip and Take do not throw.
string[] Names(string[] rows) => rows.Select(r => string.Join(" | ", r.Split(" | ").Skip(1).Take(4).Concat(r.Split(" | ").Skip(9).Take(3)))).ToArray();
// This range is bound as FromHour and ToHour, the wider one below as FromTime and ToTime.
Print("activities 2026-12-07 to 2026-12-10 (hour table), no drafts", Names(connection.Rows(
    activities.GetActivitiesSql(reports, new DateTime(2026, 12, 7), new DateTime(2026, 12, 10), order, ActivityReader.ActivityStatusFilter.ExcludeDrafts),
    r1, new DbQueryParameter("FromHour", "2026-12-07 00:00:00"), new DbQueryParameter("ToHour", "2026-12-10 00:00:00"))));
Print("activities 2026-11-01 to 2026-12-31, all statuses", Names(connection.Rows(
    activities.GetActivitiesSql(reports, new DateTime(2026, 11, 1), new DateTime(2026, 12, 31), order, ActivityReader.ActivityStatusFilter.All),
    r1, new DbQueryParameter("FromTime", "2026-11-01 00:00:00"), new DbQueryParameter("ToTime", "2026-12-31 00:00:00"))));
Print("first activity", connection.Rows(activities.GetFirstOrLastActivitySql(false, new FirstActivityOrder(ActivityField.StartTime)), report));
Print("last activity", connection.Rows(activities.GetFirstOrLastActivitySql(false, new FirstActivityOrder(ActivityField.EndTime)), report));
// One ByHour entry keyed with an empty string holds the From and To pair for the month, with To at
// the start of the next month.
var december = new Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]>
{
    [new TableHourQueryKey(ActivityReportTimeGrouping.ByHour, "")] = [Tuple.Create(new DbQueryParameter("From", "2026-12-01 00:00:00"), new DbQueryParameter("To", "2027-01-01 00:00:00"))]
};
// The same names and values again as a flat array, since the calls below take the pairs to build
// SQL and these to bind it.
DbQueryParameter[] decemberParameters = [new("From", "2026-12-01 00:00:00"), new("To", "2027-01-01 00:00:00")];
var shift = new DayStartShift(4);
Print("December total seconds", connection.Rows(activities.GetTotalHoursSql([1], 0, december, null, null, shift), decemberParameters));
Print("December top groups (common id, seconds)", connection.Rows(activities.GetTopGroupsSql([1], [0], 10, december, null, null, shift, null), decemberParameters));
Print("December by day, day starting at 04:00 (common id, day, seconds)", connection.Rows(activities.GetTotalSecondsByReportDaySql([1], null, 0, december, ReportQueries.GroupByTime.Day, DayOfWeek.Monday, null, shift), decemberParameters));
// Same call as the line above, but grouped by Week with Monday as the first day.
Print("December by week from Monday (common id, week, seconds)", connection.Rows(activities.GetTotalSecondsByReportDaySql([1], null, 0, december, ReportQueries.GroupByTime.Week, DayOfWeek.Monday, null, shift), decemberParameters));
Print("December tag list times (seconds, common id)", connection.Rows(activities.GetQueryTimesSql([1], null, null, december, null, null, null, shift), decemberParameters));
Print("groups", connection.Rows(entities.GetGroupsSql(["GroupId", "Key", "Name", "CommonId"], null, null, null), report));
Print("group lists", connection.Rows(entities.GetGroupListsSql(null, null), report));
Print("group list items", connection.Rows(entities.GetGroupListItemsSql(null), report));
