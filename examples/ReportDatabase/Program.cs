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
using Oblatix.ManicTime.Shared.Screenshots.Reporting;
using Oblatix.ManicTime.Shared.Time;
using ReportDatabase;
using Shared.Storage.Sqlite.Screenshots.Reporting;

var builder = new ContainerBuilder();
builder.RegisterInstance(new GlobalAppSettings().Defaults.Update("paths.dataDir", Path.GetFullPath(args[0]))).As<IGlobalAppSettingsSnapshot>();
// The host's database registry: each provider found by its attribute registers its services.
foreach (var type in typeof(SqliteScreenshotReportDatabaseServiceProvider).Assembly.GetTypes()
             .Where(t => t.GetCustomAttributes(typeof(DatabaseServiceProviderAttribute), false).Length > 0))
    ((IDatabaseServiceProvider)Activator.CreateInstance(type)!).RegisterServices(builder);
using var container = builder.Build();

foreach (var updater in container.Resolve<IEnumerable<DatabaseUpdater>>())
{
    var applied = updater.Update();
    Console.WriteLine("schema scripts applied: " + (applied.Length == 0 ? "none" : string.Join(", ", applied.AsEnumerable())));
}

var screenshots = container.Resolve<SqlScreenshotReportDatabase>();
var sql = screenshots.Provider;
Console.WriteLine("database file: " + sql.ConnectionInfo.ConnectionString);
using var connection = screenshots.Database.OpenConnection();
var report = new DbQueryParameter("ReportId", 1);
connection.Execute("delete from " + sql.ScreenshotTable.Name);
// ReportId, Sequence, LocalTime, UtcTime, Width, Height, ApplicationChanged, FileName, FileSize, ThumbnailFileSize, ChangeId, Other
connection.Insert(sql.ScreenshotTable, 1, 1, "2026-12-10 09:00:00", "2026-12-10 08:00:00", 1920, 1080, 1, "a.jpg", 1000, 100, 1, null);
connection.Insert(sql.ScreenshotTable, 1, 2, "2026-12-10 10:00:00", "2026-12-10 09:00:00", 1920, 1080, 0, "b.jpg", 2000, 0, 2, null);
connection.Insert(sql.ScreenshotTable, 1, 3, "2026-12-11 11:00:00", "2026-12-11 10:00:00", 1920, 1080, 0, "c.jpg", 3000, 0, 3, null);
connection.Insert(sql.ScreenshotTable, 2, 1, "2026-12-10 09:30:00", "2026-12-10 08:30:00", 800, 600, 0, "other.jpg", 500, 50, 1, null);

void Print(string title, string[] rows) => Console.WriteLine($"{title}:{Environment.NewLine}  {string.Join(Environment.NewLine + "  ", rows)}");

var from = new DbQueryParameter("FromTime", "2026-12-10 10:00:00");
var to = new DbQueryParameter("ToTime", "2026-12-11 11:00:00");
var fromTime = new DateTimeSeconds(new DateTime(2026, 12, 10, 10, 0, 0));
var toTime = new DateTimeSeconds(new DateTime(2026, 12, 11, 11, 0, 0));
Print("screenshots 12-10 10:00 to 12-11 11:00, ascending", connection.Rows(sql.GetScreenshotsSql(fromTime, toTime, GetScreenshotsOrderDirection.Ascending), report, from, to));
Print("screenshots from 12-10 10:00, descending", connection.Rows(sql.GetScreenshotsSql(fromTime, null, GetScreenshotsOrderDirection.Descending), report, from));
DbQueryParameter[] ids = [new("Sequence1", 1), new("Sequence3", 3)];
Print("screenshots 1 and 3", connection.Rows(sql.GetScreenshotsByIdsSql(ids), [report, .. ids]));
Print("dates", connection.Rows(sql.GetDatesSql(false), report));
Print("dates with thumbnails", connection.Rows(sql.GetDatesSql(true), report));
Print("files of 2026-12-10", connection.Rows(sql.GetFileNamesSql(false), report, new DbQueryParameter("Date", "2026-12-10")));
Print("thumbnails of 2026-12-10", connection.Rows(sql.GetFileNamesSql(true), report, new DbQueryParameter("Date", "2026-12-10")));
Print("environment size", connection.Rows(sql.GetEnvironmentSizeSql(), report));
connection.Execute(sql.DeleteScreenshotsSql([ids[0]]), report, ids[0]);
Print("after deleting screenshot 1", connection.Rows("select ReportId, Sequence from " + sql.ScreenshotTable.Name));
while (connection.Execute(sql.CollectScreenshotGarbageSql(), report) > 0)
{
}
Print("after collecting report 1", connection.Rows("select ReportId, Sequence from " + sql.ScreenshotTable.Name));
