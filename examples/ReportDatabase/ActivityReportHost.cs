/*
 * Sets up the SQLite activity report for the host and fills one sample report. SchemaUpdaters
 * turns each versioned script into an updater after putting the provider's table prefix in place
 * of {tablePrefix}, and Register hands that list to the database updater. Register also wires in
 * the SQLite storage, the document database and both report providers: the document database and
 * the updater both take the activity provider's connection, and the entity provider gets the same
 * table prefix. StoreReport then writes a report through the providers' SQL and tables on a
 * connection the caller supplies, so the schema has to be in place before it runs.
 */
using System;
using System.Data.Common;
using Autofac;
using Oblatix.ManicTime.Shared.DatabaseInitialization.Sql;
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.Sql;
using Shared.Storage.Sqlite;
using Shared.Storage.Sqlite.DocumentDb;
using Shared.Storage.Sqlite.Reporting;
using Shared.Storage.Sqlite.Reporting.ActivityReport;
using Shared.Storage.Sqlite.Reporting.CategoryReporting;
using Shared.Storage.Sqlite.Reporting.EnvironmentReporting;
using Shared.Storage.Sqlite.Reporting.TeamReporting;
using Shared.Storage.Sqlite.Reporting.UserReporting;

namespace ReportDatabase;

/// <summary>
/// The host's part for the activity report: its providers, its schema scripts in version order, and
/// a small report stored through the tables' columns.
/// </summary>
public static class ActivityReportHost
{
    /// <summary>
    /// Version.Parse throws on a malformed version string, and only the {tablePrefix} placeholder
    /// is substituted; e.g. "{tablePrefix}Activity" becomes the provider's prefix followed by
    /// Activity.
    /// </summary>
    private static SqlScriptDatabaseVersionUpdater Script(string version, string script) =>
        new(Version.Parse(version), script.Replace("{tablePrefix}", SqliteActivityReportDatabaseProvider.TablePrefix));

    public static SqlScriptDatabaseVersionUpdater[] SchemaUpdaters =>
    [
        Script("1.0.0.0", EntityReportDbScripts.V1_0_0_0),
        Script("1.0.0.0", ActivityReportDbScripts.V1_0_0_0),
        Script("1.0.0.0", CategoryReportingScripts.V1_0_0_0),
        Script("1.0.0.0", EnvironmentReportingScripts.V1_0_0_0),
        Script("1.0.0.0", TeamReportingScripts.V1_0_0_0),
        Script("1.0.0.0", UserReportingScripts.V1_0_0_0),
        Script("1.0.1.0", ActivityReportDbScripts.V1_0_1_0),
        Script("2.0.0.0", EntityReportDbScripts.V1_0_0_0_Drop),
        Script("2.0.0.0", EntityReportDbScripts.V2_0_0_0),
        Script("2.0.0.0", ActivityReportDbScripts.V1_0_0_0_GroupReportDrop),
        Script("2.0.0.0", ActivityReportDbScripts.V1_0_1_0_Drop),
        Script("2.0.0.0", ActivityReportDbScripts.V2_0_0_0),
        Script("2.1.0.0", ActivityReportDbScripts.V2_1_0_0),
        Script("2.2.0.0", ActivityReportDbScripts.V2_2_0_0),
        Script("2.3.0.0", ActivityReportDbScripts.V2_3_0_0),
        Script("2.4.0.0", ActivityReportDbScripts.V2_4_0_0),
        Script("2.5.0.0", ActivityReportDbScripts.V2_5_0_0),
        Script("2.6.0.0", ActivityReportDbScripts.V2_6_0_0),
        Script("2.7.0.0", ActivityReportDbScripts.V2_7_0_0),
    ];

    public static void Register(ContainerBuilder builder)
    {
        // Adds the connection string factory only if none is registered yet, so other report
        // registrations calling it don't add a second one.
        builder.RegisterSqliteStorage();
        // The delegate runs when the document database is resolved, not here, so it can refer to
        // the activity provider registered on the next line; both then use the same connection
        // info.
        builder.RegisterSqliteDocumentDatabase(c => c.Resolve<ISqlActivityReportDatabaseProvider>().ConnectionInfo);
        // A single instance, so every resolve of the interface, including the delegates on the
        // lines above and below, gets the same provider.
        builder.RegisterType<SqliteActivityReportDatabaseProvider>().As<ISqlActivityReportDatabaseProvider>().SingleInstance();
        // Registered as a ready-made instance built with the activity provider's table prefix, so
        // the entity SQL addresses the same prefixed tables as the activity SQL.
        builder.RegisterInstance(new SqliteEntityReportDatabaseProvider(SqliteActivityReportDatabaseProvider.TablePrefix)).As<ISqlEntityReportDatabaseProvider>();
        // Ties the SchemaUpdaters list to the ActivityReport component on the activity report's
        // connection.
        builder.RegisterDatabaseUpdater(c => c.Resolve<ISqlActivityReportDatabaseProvider>().ConnectionInfo,
            DatabaseUpdateComponents.ActivityReport, SchemaUpdaters);
    }

    /// <summary>
    /// Rules that StoreReport passes to GroupTimeTable: ByHour picks the hourly tables, and ByYear
    /// picks the yearly ones, whose rows are written with an extra day-of-week value.
    /// </summary>
    public static readonly ActivityReportTimeTableRule ByHour = new(ActivityReportTimeGrouping.ByHour);
    public static readonly ActivityReportTimeTableRule ByYear = new(ActivityReportTimeGrouping.ByYear);

    /// <summary>
    /// Report 1: applications Editor (common id 11) and Browser (12), the tag list Project A (21)
    /// holding Editor, and activities on Monday 2026-12-07, Wednesday 2026-12-09 (one a draft) and
    /// Tuesday 2026-11-10, with their hourly and yearly time rows.
    /// </summary>
    public static void StoreReport(DbConnection connection, ISqlActivityReportDatabaseProvider activities, ISqlEntityReportDatabaseProvider entities)
    {
        // Shorthand for a named parameter; Sql.Command adds the @ and turns a null value into
        // DBNull.
        DbQueryParameter P(string name, object value) => new(name, value);
        // This ReportId 1 parameter is reused for every entity statement, while the plain Insert
        // calls pass 1 as their first value.
        var report = P("ReportId", 1);
        // EnvironmentId env1 matches the Ar_Environment row inserted next.
        connection.Execute(entities.CreateTimelineSql(), report, P("TimelineKey", "t1"), P("PublishKey", null), P("Name", "Computer usage"),
            P("SchemaName", "Applications"), P("SchemaVersion", "1.0"), P("BaseSchemaName", null), P("BaseSchemaVersion", null),
            P("OwnerId", 7), P("EnvironmentId", "env1"), P("Other", null));
        // Plain SQL with a fixed table name, not a provider table.
        connection.Execute("insert into Ar_Environment (EnvironmentId, OperatingSystem) values (@EnvironmentId, @OperatingSystem)",
            P("EnvironmentId", "env1"), P("OperatingSystem", "Linux"));
        // Folder 1, which the Editor group below refers to through its FolderId.
        connection.Execute(entities.CreateFolderSql(), report, P("FolderId", 1), P("Key", "work"), P("Name", "Work"), P("Color", null),
            P("SourceId", null), P("CurrentChangeSequence", 1), P("CurrentChangeRandomValue", 0), P("Other", null));
        // ReportId, GroupId, ReportGroupType, KeyHash, Key, Name, Color, SkipColor, Icon16, Icon32, FolderId, GroupType, IsBillable, CommonId, ...
        connection.Insert(entities.GroupTable, 1, 1, 0, "h-editor", "editor", "Editor", "#f00", 0, null, null, 1, "app", 1, 11, null, 1, 0, null);
        connection.Insert(entities.GroupTable, 1, 2, 0, "h-browser", "browser", "Browser", "#0f0", 0, null, null, null, "app", 0, 12, null, 1, 0, null);
        // CommonId, ReportGroupType, KeyHash, GroupType, Key, Name, Color, Icon16, Icon32, IsBillable, UpperKey
        connection.Insert(activities.CommonGroupTable, 11, 0, "h-editor", "app", "editor", "Editor", "#f00", null, null, 1, "EDITOR");
        connection.Insert(activities.CommonGroupTable, 12, 0, "h-browser", "app", "browser", "Browser", "#0f0", null, null, 0, "BROWSER");
        // Common tag list 21 of report group type 3, which the report group list below refers to
        // by CommonId 21.
        connection.Insert(activities.CommonGroupListTable, 21, 3, "h-project", "project a", "Project A", null, 1, "PROJECT A");
        connection.Execute(entities.CreateGroupListSql(), report, P("GroupListId", 1), P("ReportGroupType", 3), P("KeyHash", "h-project"),
            P("Key", "project a"), P("Name", "Project A"), P("Color", null), P("IsBillable", 1), P("CommonId", 21), P("SourceId", null),
            P("CurrentChangeSequence", 1), P("CurrentChangeRandomValue", 0), P("Other", null));
        // Puts group 1 (Editor) in group list 1 (Project A) at position 0.
        connection.Execute(entities.CreateGroupListItemSql(), report, P("GroupListId", 1), P("GroupId", 1), P("DisplayOrder", 0));

        // Writes activity id in report 1, with its 20 values in ActivityTable column order. Group
        // 1 stands for Editor and group 2 for Browser. CommonGroupId is derived as 10 + group (1 →
        // 11, 2 → 12), and only group 1 gets the name Project A, group list 1, common list 21 and
        // IsBillable 1. Local and UTC times are equal, and CurrentChangeSequence is the activity
        // id.
        void Activity(int id, int group, string start, string end, int? status, params string[] hours)
        {
            // ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable,
            // StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, ..., Status
            connection.Insert(activities.ActivityTable, 1, id, group == 1 ? "Project A" : null, group, 10 + group, group == 1 ? 1 : null,
                group == 1 ? 21 : null, 1, group == 1 ? 1 : 0, start, start, end, end, null, null, null, id, 0, null, status);
            // One ActivityByHour row for each clock hour the activity touches, e.g. 09:00–11:00
            // passes 09:00 and 10:00.
            foreach (var hour in hours)
                connection.Insert(activities.ActivityTimeTableByHour(), 1, hour, id);
        }
        // Activities 1 and 2 cover Monday 09:00–11:30. Activity 4 with Status 1 is the Wednesday
        // draft, activity 2 has Status 0, and the rest have null.
        Activity(1, 1, "2026-12-07 09:00:00", "2026-12-07 11:00:00", null, "2026-12-07 09:00:00", "2026-12-07 10:00:00");
        Activity(2, 2, "2026-12-07 11:00:00", "2026-12-07 11:30:00", 0, "2026-12-07 11:00:00");
        Activity(3, 1, "2026-12-09 02:00:00", "2026-12-09 03:00:00", null, "2026-12-09 02:00:00");
        Activity(4, 2, "2026-12-09 10:00:00", "2026-12-09 12:00:00", 1, "2026-12-09 10:00:00", "2026-12-09 11:00:00");
        Activity(5, 1, "2026-11-10 10:00:00", "2026-11-10 11:00:00", null, "2026-11-10 10:00:00");
        // ReportId, StartActivityId, StartLocalTime, StartUtcTime, EndActivityId, EndLocalTime, EndUtcTime, and the same for active time
        connection.Insert(activities.TimelineSummaryTable, 1, 5, "2026-11-10 10:00:00", "2026-11-10 10:00:00", 3, "2026-12-09 03:00:00",
            "2026-12-09 03:00:00", 5, "2026-11-10 10:00:00", "2026-11-10 10:00:00", 3, "2026-12-09 03:00:00", "2026-12-09 03:00:00");

        // Hourly application totals per common group: each activity hour gives 3600 seconds,
        // except Browser's half hour 11:00–11:30, which gives 1800. Draft activity 4 gets no rows
        // here or in the yearly loop.
        foreach (var (hour, commonId, seconds) in new[] { ("2026-12-07 09:00:00", 11, 3600), ("2026-12-07 10:00:00", 11, 3600),
                     ("2026-12-07 11:00:00", 12, 1800), ("2026-12-09 02:00:00", 11, 3600), ("2026-11-10 10:00:00", 11, 3600) })
        {
            // The yearly loop after this one writes the same five hours to the ByYear application
            // table, each moved to 2026-01-01 with its hour of day kept and its day of week added.
            // For example, 2026-12-07 10:00 becomes 2026-01-01 10:00 with 1, and 2026-11-10 10:00
            // becomes the same hour with 2, so they stay two rows.
            connection.Insert(activities.GroupTimeTable(ByHour, 0), 1, hour, commonId, seconds);
            // Editor hours also count for tag list 21 (type 3) because Project A holds Editor;
            // Browser is in no list.
            if (commonId == 11)
                connection.Insert(activities.GroupTimeTable(ByHour, 3), 1, hour, 21, seconds);
        }
        // Yearly rows: the year's first day with the hour of day, the day of week (Sunday 7), the group.
        foreach (var (hour, dayOfWeek, commonId, seconds) in new[] { ("2026-01-01 09:00:00", 1, 11, 3600), ("2026-01-01 10:00:00", 1, 11, 3600),
                     ("2026-01-01 11:00:00", 1, 12, 1800), ("2026-01-01 02:00:00", 3, 11, 3600), ("2026-01-01 10:00:00", 2, 11, 3600) })
            connection.Insert(activities.GroupTimeTable(ByYear, 0), 1, hour, dayOfWeek, commonId, seconds);
    }
}
