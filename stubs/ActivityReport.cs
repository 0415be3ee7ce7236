// Stand-in for the host's shared library: the activity report's SQL contracts, tables and the
// query helpers that the SQLite report providers call.
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.DocumentDb.Sql;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.CommonQueries;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Shared.Databases
{
    public class DbQuery
    {
        private DbQuery(string sql, DbQueryParameter[] parameters)
        {
            Sql = sql;
            Parameters = parameters;
        }

        public string Sql { get; }
        public DbQueryParameter[] Parameters { get; }

        public static DbQuery Create(string sql, params DbQueryParameter[] parameters) => new(sql, parameters);
    }
}

namespace Oblatix.ManicTime.Shared.Time
{
    /// <summary>
    /// Hours by which a day starts later than midnight.
    /// </summary>
    public record DayStartShift(int Hours);
}

namespace Oblatix.ManicTime.Shared.Reporting.CommonQueries
{
    public static class ReportQueries
    {
        public enum GroupByTime
        {
            Day,
            Week,
            Month,
            Year
        }
    }
}

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport
{
    public enum ActivityField
    {
        StartTime,
        EndTime
    }

    public record FirstActivityOrder(ActivityField Field);

    public static class ActivityReader
    {
        public enum EnumerateActivitiesOrderField
        {
            ActivityStartTime,
            ActivityEndTime
        }

        public enum EnumerateActivitiesOrderDirection
        {
            Ascending,
            Descending
        }

        public record EnumerateActivitiesOrder(EnumerateActivitiesOrderField Field, EnumerateActivitiesOrderDirection Direction);

        public enum ActivityStatusFilter
        {
            All,
            ExcludeDrafts,
            OnlyDrafts
        }
    }

    /// <summary>
    /// Hourly rows are kept in the tables named by day, and the yearly ones in those named by year:
    /// a grouping's text is the end of its tables' names.
    /// </summary>
    public sealed class ActivityReportTimeGrouping
    {
        private readonly string _name;

        private ActivityReportTimeGrouping(string name)
        {
            _name = name;
        }

        public static readonly ActivityReportTimeGrouping ByHour = new("Day");
        public static readonly ActivityReportTimeGrouping ByYear = new("Year");

        public override string ToString() => _name;
    }
}

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport.Sql
{
    /// <summary>
    /// Yearly tables also key their rows by day of week.
    /// </summary>
    public record ActivityReportTimeTableRule(ActivityReportTimeGrouping TimeGrouping)
    {
        public bool ContainsDayOfWeekColumn => TimeGrouping == ActivityReportTimeGrouping.ByYear;
    }

    /// <summary>
    /// A time table and the sign its seconds enter a sum with: "" adds, "-" subtracts.
    /// </summary>
    public record TableHourQueryKey(ActivityReportTimeGrouping TimeGrouping, string HourSign);

    public static class HourConditionBuilder
    {
        /// <summary>
        /// Rows whose Hour lies in any of the ranges, each from its first parameter up to but not
        /// including its second; null where there are none.
        /// </summary>
        public static string GetHourConditions(Tuple<DbQueryParameter, DbQueryParameter>[] ranges, bool withWhere)
        {
            if (ranges.Length == 0)
                return withWhere ? "" : null;
            var conditions = string.Join(" or ", ranges.Select(r => $"(Hour >= @{r.Item1.Name} and Hour < @{r.Item2.Name})"));
            return withWhere ? "where " + conditions : conditions;
        }
    }

    public static class ActivityStatusSqlHelper
    {
        private const int Draft = 1;

        public static string ExcludeDraftsPredicate(string prefix) => $"({prefix}Status is null or {prefix}Status <> {Draft})";

        /// <summary>
        /// Null where the filter keeps every status.
        /// </summary>
        public static string Predicate(ActivityReader.ActivityStatusFilter filter, string prefix) => filter switch
        {
            ActivityReader.ActivityStatusFilter.ExcludeDrafts => ExcludeDraftsPredicate(prefix),
            ActivityReader.ActivityStatusFilter.OnlyDrafts => $"{prefix}Status = {Draft}",
            _ => null
        };
    }

    public static class ActivityReportTables
    {
        /// <summary>
        /// The time tables of each report group type are named after its entity: 0 applications,
        /// 1 documents, 2 tags, 3 tag lists.
        /// </summary>
        private static readonly string[] TimeTableEntities = ["Application", "Document", "Tag", "TagList"];

        public static DbTable ActivityTable(string prefix) => new(prefix + "Activity", "ReportId", "ActivityId", "Name", "GroupId",
            "CommonGroupId", "GroupListId", "CommonGroupListId", "IsActive", "IsBillable", "StartLocalTime", "StartUtcTime", "EndLocalTime",
            "EndUtcTime", "Notes", "RelatedActivityId", "SourceId", "CurrentChangeSequence", "CurrentChangeRandomValue", "Other", "Status");

        public static DbTable TimelineSummaryTable(string prefix) => new(prefix + "TimelineSummary", "ReportId", "StartActivityId",
            "StartLocalTime", "StartUtcTime", "EndActivityId", "EndLocalTime", "EndUtcTime", "ActiveStartActivityId", "ActiveStartLocalTime",
            "ActiveStartUtcTime", "ActiveEndActivityId", "ActiveEndLocalTime", "ActiveEndUtcTime");

        public static DbTable CommonGroupTable(string prefix) => new(prefix + "CommonGroup", "CommonId", "ReportGroupType", "KeyHash",
            "GroupType", "Key", "Name", "Color", "Icon16", "Icon32", "IsBillable", "UpperKey");

        public static DbTable CommonGroupListTable(string prefix) => new(prefix + "CommonGroupList", "CommonId", "ReportGroupType",
            "KeyHash", "Key", "Name", "Color", "IsBillable", "UpperKey");

        public static DbTable GroupTable(string prefix) => new(prefix + "Group", "ReportId", "GroupId", "ReportGroupType", "KeyHash", "Key",
            "Name", "Color", "SkipColor", "Icon16", "Icon32", "FolderId", "GroupType", "IsBillable", "CommonId", "SourceId",
            "CurrentChangeSequence", "CurrentChangeRandomValue", "Other");

        public static string GetActivityTimeTableName(string prefix) => prefix + "ActivityByHour";

        public static DbTable ActivityTimeTable(string prefix) => new(GetActivityTimeTableName(prefix), "ReportId", "Hour", "ActivityId");

        public static string GetGroupTimeTableName(string prefix, ActivityReportTimeGrouping timeGrouping, byte reportGroupType) =>
            $"{prefix}{TimeTableEntities[reportGroupType]}By{timeGrouping}";

        public static DbTable GroupTimeTable(string prefix, ActivityReportTimeTableRule timeTableRule, byte reportGroupType) =>
            new(GetGroupTimeTableName(prefix, timeTableRule.TimeGrouping, reportGroupType),
                timeTableRule.ContainsDayOfWeekColumn
                    ? ["ReportId", "Hour", "DayOfWeek", "CommonId", "TotalSeconds"]
                    : ["ReportId", "Hour", "CommonId", "TotalSeconds"]);
    }

    /// <summary>
    /// The SQL of the activity report that a storage part gives the host.
    /// </summary>
    public interface ISqlActivityReportDatabaseProvider
    {
        SqlConnectionInfo ConnectionInfo { get; }
        DbTable ActivityTable { get; }
        DbTable TimelineSummaryTable { get; }
        DbTable CommonGroupTable { get; }
        DbTable CommonGroupListTable { get; }
        string UpdateActivitySql();
        string UpdateActivityNamesSql();
        string UpdateActivityCommonGroupIdsSql();
        string UpdateActivityCommonGroupListIdsSql();
        string DeleteActivitySql();
        string DeleteActivityWhereEndTimeBeforeMinTimeSql();
        string DeleteActivityByHourWhereEndTimeBeforeMinTimeSql();
        string UpdateTimelineSummarySql();
        string DeleteGroupTimesByDayBeforeMinTimeSql(byte reportGroupType);
        string DeleteGroupTimesByYearBeforeMinTimeSql(byte reportGroupType);
        string UpdateActivityWhereStartTimeBeforeMinTimeSql();
        string DeleteGroupTimesByYearWhereTotalSecondsZeroSql(byte reportGroupType);
        string UpdateReportGroupTypeByYearBeforeMinTimeSql(byte reportGroupType);
        string CollectActivityGarbageSql();
        string CollectActivityByHourGarbageSql();
        string CollectTimelineSummaryGarbageSql();
        string GetActivitySql();
        string GetFirstOrLastActivitySql(bool onlyActive, FirstActivityOrder order);
        string GetActivitiesSql(IEnumerable<string> reportIdParameters, DateTime? fromTime, DateTime? toTime, ActivityReader.EnumerateActivitiesOrder order, ActivityReader.ActivityStatusFilter statusFilter);
        string GetProductivityActivitiesSql(IEnumerable<int> reportIds);
        string GetProductivityCommonGroupsSql(IEnumerable<int> commonGroupIds);
        string GetLastCreatedActivitiesSql();
        string GetActivitiesByIdsSql(IEnumerable<string> activityIdParameters);
        string GetActivitiesByGroupIdsSql(IEnumerable<string> groupIdParameters);
        string GetActivityIdStartEndByGroupIdSql(string groupIdParameter, string maxActivityIdParameter);
        string GetActivitiesByGroupListIdsSql(IEnumerable<string> groupListIdParameters);
        string GetActiveTimeActivitiesSql(IEnumerable<string> reportIdParameters, DateTime fromTime, DateTime toTime);
        string GetFirstLastActivitiesSql(IEnumerable<string> reportIdParameters, bool onlyActive);
        string GetFirstLastActivitiesFromTagsSql(IEnumerable<string> reportIdParameters, IEnumerable<string> commonIdParameters, bool inverse);
        string GetActivityTimesSql(IEnumerable<string> reportIdParameters, DateTime? fromTime, DateTime? toTime);
        string GetTimelineSummarySql();
        string GetLatestGroupListSql(IEnumerable<string> reportIdParameters);
        string GetUsedGroupListIdsSql();
        DbTable ActivityTimeTableByHour();
        string DeleteActivityTimeByHourSql(int? queryIndex);
        string GetCommonGroupIdsSql(IEnumerable<string> keyHashParameters);
        string UpdateCommonGroupSql(int? queryIndex, bool updateIcon16, bool updateIcon32);
        string ColllectCommonGroupGarbageSql();
        string GetCommonGroupListIdsSql(IEnumerable<string> keyHashParameters);
        string GetCommonGroupListIdMapSql();
        string GetGroupListUsageCountSql();
        string GetCommonGroupListUsageTimeSummarySql();
        string UpdateCommonGroupListSql();
        string CollectCommonGroupListGarbageSql();
        DbTable GroupTimeTable(ActivityReportTimeTableRule timeTableRule, byte reportGroupType);
        string GetGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, IEnumerable<string> hourParameters);
        string GetGroupTimeDuplicatesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType);
        DbQuery UpdateGroupTimeQuery(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, int totalSeconds, int reportId, DateTime hour, int? dayOfWeek, int commonId);
        string DeleteGroupTimeSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, int? queryIndex);
        string DeleteGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType);
        string DeleteGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, IEnumerable<string> hourParameters);
        string CopyGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte oldReportGroupType, byte newReportGroupType);
        string MoveGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType);
        string CollectTimeGarbageSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType);
        string GetCommonGroupListSql(IEnumerable<string> keyStartParameters);
        string GetUserCommonGroupListSql(IEnumerable<string> keyStartParameters);
        string GetCommonGroupListSql(IEnumerable<int> commonIds);
        string GetUserCommonGroupListSql(IEnumerable<int> commonIds);
        string GetQueryTimesSql(int[] reportIds, string selectColumn, string groupByColumn, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, int[] commonIds, int[] hoursOfDay, DayOfWeek[] daysOfWeek, DayStartShift dayStartShift);
        string GetHourOfDayColumnSql(DayStartShift dayStartShift);
        string GetHourOfDaySql(int[] hoursOfDay);
        string GetDayOfWeekSql(DayOfWeek[] daysOfWeek, DayStartShift dayStartShift);
        string GetDateSql(string hourColumn, ReportQueries.GroupByTime dateType, DayOfWeek firstDayOfWeek, DayStartShift dayStartShift);
        string GetGroupReportCommonGroupsSql(IEnumerable<string> keyHashBatch, byte reportGroupType);
        string GetGroupReportUserCommonGroupsSql(IEnumerable<string> keyHashBatch, byte reportGroupType);
        string GetTotalHoursSql(int[] reportIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, DayStartShift dayStartShift);
        string GetTopGroupsSql(int[] reportIds, byte[] reportGroupTypes, int? maxResultCount, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, DayStartShift dayStartShift, string filter);
        string GetAdminTopGroupsSql(IReadOnlySet<byte> reportGroupTypes, bool filter, bool timelineOwner);
        string GetGroupReportCommonGroupsSql(IEnumerable<int> commonIds);
        string GetGroupReportUserCommonGroupsSql(IEnumerable<int> commonIds);
        string GetCommonIdsSql(string entityName, byte groupType, IEnumerable<string> keyHashes);
        string GetTotalSecondsByReportIdsSql(IEnumerable<int> reportIds, IEnumerable<int> commonIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, DayStartShift dayStartShift);
        string GetTotalSecondsByReportHourSql(IEnumerable<int> reportIds, IEnumerable<int> commonIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable);
        string GetTotalSecondsByCommonGroupAndReportHourSql(IReadOnlySet<int> reportIds, IReadOnlySet<int> commonIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable);
        string GetTotalSecondsByReportDaySql(IEnumerable<int> reportIds, IEnumerable<int> commonIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, ReportQueries.GroupByTime dateType, DayOfWeek firstDayOfWeek, int[] hoursOfDay, DayStartShift dayStartShift);
        string GetUsedReportIdsAsync();
    }

    /// <summary>
    /// The SQL of a report's timelines, folders, groups and group lists.
    /// </summary>
    public interface ISqlEntityReportDatabaseProvider
    {
        DbTable GroupTable { get; }
        string GetTimelinesSql();
        string GetTimelineSql();
        string CreateTimelineSql();
        string UpdateTimelineSql();
        string CollectTimelineGarbageSql();
        string GetFoldersSql(IEnumerable<string> folderIdParameters);
        string CreateFolderSql();
        string UpdateFolderSql();
        string DeleteFolderSql();
        string CollectFolderGarbageSql();
        string GetGroupIdSql(int commonId);
        string GetGroupsSql(IReadOnlyList<string> columns, IEnumerable<int> groupIds, IEnumerable<string> groupKeyHashes, IEnumerable<int> folderIds);
        string GetUnreferencedGroupsSql();
        string UpdateGroupSql();
        string DeleteGroupSql();
        string CollectGroupGarbageSql();
        string GetGroupListIdSql(int commonId);
        string GetGroupListsSql(IEnumerable<string> groupListIdParameters, IEnumerable<string> keyHashParameters);
        string GetGroupListItemsSql(IEnumerable<string> groupListIdParameters);
        string GetGroupListItemsForGroupListsContainingGroupIdsSql(IEnumerable<string> groupIdParameters);
        string CreateGroupListSql();
        string UpdateGroupListSql();
        string DeleteGroupListSql();
        string CreateGroupListItemSql();
        string DeleteGroupListItemsSql();
        string CollectGroupListGarbageSql();
        string CollectGroupListItemGarbageSql();
        string GetCommonGroupsOperatingSystemSql(int[] commonGroupIds);
    }
}
