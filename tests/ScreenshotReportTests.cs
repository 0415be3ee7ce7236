/*
 * Tests the SQLite screenshot-report storage as the host wires it: an Autofac container with a
 * data-folder setting and the plug-in's registrations. The constructor runs the database updater,
 * opens a connection and inserts three screenshots for report 1 and one for report 2. Each test
 * runs the provider's SQL text over that connection with parameters, and the shared ReportId
 * parameter limits queries to report 1. Dispose closes the connection, disposes the container and
 * clears SQLite pools before deleting the folder.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using Autofac;
using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DatabaseInitialization.Sql;
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.Screenshots.Reporting;
using Oblatix.ManicTime.Shared.Time;
using ReportDatabase;
using Shared.Storage.Sqlite.Screenshots.Reporting;
using Xunit;

namespace Tests;

/// <summary>
/// The screenshot report plug-in as the host joins it, on a database file in a temporary folder.
/// </summary>
public class ScreenshotReportTests : IDisposable
{
    private readonly string _dataDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly IContainer _container;
    private readonly DbConnection _connection;
    private readonly ISqlScreenshotReportDatabaseProvider _sql;
    /// <summary>
    /// Every query in these tests takes ReportId 1, so this one parameter is reused and prepended
    /// to the others.
    /// </summary>
    private readonly DbQueryParameter _report = new("ReportId", 1);

    public ScreenshotReportTests()
    {
        var builder = new ContainerBuilder();
        builder.RegisterInstance(new GlobalAppSettings().Defaults.Update("paths.dataDir", _dataDir)).As<IGlobalAppSettingsSnapshot>();
        new SqliteScreenshotReportDatabaseServiceProvider().RegisterServices(builder);
        _container = builder.Build();
        // The first Update creates the schema and reports one applied version. The second call
        // applies nothing, which shows the updater can run again safely.
        Assert.Equal([DbVersions.V1_0_0_0], _container.Resolve<IEnumerable<DatabaseUpdater>>().Single().Update());
        Assert.Empty(_container.Resolve<IEnumerable<DatabaseUpdater>>().Single().Update());

        var screenshots = _container.Resolve<SqlScreenshotReportDatabase>();
        _sql = screenshots.Provider;
        _connection = screenshots.Database.OpenConnection();
        // Report 1 has two screenshots on the first day and one on the next, and only the first
        // has a thumbnail (size 100). The report 2 row shares sequence 1 to show that queries keep
        // reports apart.
        Add(1, 1, "2026-12-10 09:00:00", "a.jpg", 100);
        Add(1, 2, "2026-12-10 10:00:00", "b.jpg", 0);
        Add(1, 3, "2026-12-11 11:00:00", "c.jpg", 0);
        Add(2, 1, "2026-12-10 09:30:00", "other.jpg", 50);
    }

    public void Dispose()
    {
        _connection.Dispose();
        _container.Dispose();
        // Microsoft.Data.Sqlite keeps pooled connections that hold the file open. Clearing the
        // pools lets the folder be deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dataDir, true);
    }

    /// <summary>
    /// Inserts one row in column order. Local time fills two columns, the screen size is 1920×1080,
    /// and file size is always 1000. The sequence number is passed twice, in the second and the
    /// eleventh position.
    /// </summary>
    private void Add(int report, int sequence, string localTime, string fileName, int thumbnailSize) =>
        _connection.Insert(_sql.ScreenshotTable, report, sequence, localTime, localTime, 1920, 1080, 0, fileName, 1000, thumbnailSize, sequence, null);

    /// <summary>
    /// Runs a screenshot query for report 1 and returns the seventh " | "-separated field of each
    /// row, which these tests compare with file names.
    /// </summary>
    private string[] Files(string sql, params DbQueryParameter[] parameters) =>
        _connection.Rows(sql, [_report, .. parameters]).Select(r => r.Split(" | ")[6]).ToArray();

    [Fact]
    public void StoresTheScreenshotReportInTheDataFolder()
    {
        Assert.True(File.Exists(Path.Combine(_dataDir, "ManicTimeReports.db")));
        Assert.Equal(["a.jpg", "b.jpg", "c.jpg"], Files(_sql.GetScreenshotsSql(null, null, GetScreenshotsOrderDirection.Ascending)));
        // The expected 3100 equals report 1's three rows at 1000 each plus their thumbnail sizes
        // of 100, 0 and 0. Report 2's row is not counted.
        Assert.Equal(["3100"], _connection.Rows(_sql.GetEnvironmentSizeSql(), _report));
    }

    [Fact]
    public void TimeBoundsAreInclusiveAndOptionalAndOrderIsKept()
    {
        var from = new DateTimeSeconds(new DateTime(2026, 12, 10, 10, 0, 0));
        var to = new DateTimeSeconds(new DateTime(2026, 12, 11, 11, 0, 0));
        // The bounds go to the query as parameters formatted like the stored local times. The
        // DateTimeSeconds values only decide which bounds the SQL text includes.
        DbQueryParameter fromParameter = new("FromTime", "2026-12-10 10:00:00"), toParameter = new("ToTime", "2026-12-11 11:00:00");

        // Both ends are inclusive. b is at exactly the lower bound and c at exactly the upper
        // bound, and a is earlier, so the result is b, c.
        Assert.Equal(["b.jpg", "c.jpg"], Files(_sql.GetScreenshotsSql(from, to, GetScreenshotsOrderDirection.Ascending), fromParameter, toParameter));
        Assert.Equal(["c.jpg", "b.jpg"], Files(_sql.GetScreenshotsSql(from, null, GetScreenshotsOrderDirection.Descending), fromParameter));
        // With only an upper bound at b's time, descending order gives b and then a.
        Assert.Equal(["b.jpg", "a.jpg"], Files(_sql.GetScreenshotsSql(null, from, GetScreenshotsOrderDirection.Descending), new DbQueryParameter("ToTime", "2026-12-10 10:00:00")));
    }

    [Fact]
    public void DatesAndFileNamesCanBeLimitedToThumbnails()
    {
        Assert.Equal(["2026-12-10", "2026-12-11"], _connection.Rows(_sql.GetDatesSql(false), _report).Order());
        // With thumbnails required, only the first day remains, because c on the second day has
        // thumbnail size 0.
        Assert.Equal(["2026-12-10"], _connection.Rows(_sql.GetDatesSql(true), _report));
        var date = new DbQueryParameter("Date", "2026-12-10");
        Assert.Equal(["a.jpg", "b.jpg"], _connection.Rows(_sql.GetFileNamesSql(false), _report, date).Order());
        // On the first day, b has no thumbnail, so only a is left.
        Assert.Equal(["a.jpg"], _connection.Rows(_sql.GetFileNamesSql(true), _report, date));
    }

    [Fact]
    public void DeletesByIdsAndCollectsOnlyTheReportsRows()
    {
        DbQueryParameter[] ids = [new("Id1", 1), new("Id3", 3)];
        // Each ID is a separately named parameter, Id1 and Id3, and the SQL is built from that
        // list.
        Assert.Equal(["a.jpg", "c.jpg"], Files(_sql.GetScreenshotsByIdsSql(ids), ids).Order());

        _connection.Execute(_sql.DeleteScreenshotsSql(ids), [_report, .. ids]);
        Assert.Equal(["b.jpg"], Files(_sql.GetScreenshotsSql(null, null, null)));

        // Collecting garbage for report 1 affects one row. Afterwards, only report 2's row is left
        // in the table.
        Assert.Equal(1, _connection.Execute(_sql.CollectScreenshotGarbageSql(), _report));
        Assert.Equal(["2 | 1"], _connection.Rows("select ReportId, Sequence from Sr_Screenshot"));
    }
}
