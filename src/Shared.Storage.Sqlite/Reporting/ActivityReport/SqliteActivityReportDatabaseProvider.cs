/*
 * Builds the SQLite SQL text for the activity report tables, whose names all start with "Ar_", and
 * supplies the table descriptions and connection info that go with them. Most methods return
 * statements with named parameters such as @ReportId, which the caller binds. Some methods put
 * ids, key hashes or values straight into the text instead. Activity reads over short time ranges
 * first collect activity ids from the per-hour activity table and then join back to Activity;
 * longer or open ranges test Activity's start and end times directly. Aggregate queries union one
 * slice per hour-table entry, then filter and group the result. Nothing is shared between calls
 * except the prefix and the table objects built at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.DocumentDb.Sql;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.Sql;
using Oblatix.ManicTime.Shared.Reporting.CommonQueries;
using Oblatix.ManicTime.Shared.Time;
using Microsoft.Data.Sqlite;

namespace Shared.Storage.Sqlite.Reporting.ActivityReport
{
	public class SqliteActivityReportDatabaseProvider : ISqlActivityReportDatabaseProvider
	{
		/// <summary>
		/// Every table name produced here is built from this prefix, including those made by
		/// ActivityReportTables. Changing it renames both the DbTable descriptions and the tables
		/// that every query targets.
		/// </summary>
		public static readonly string TablePrefix = "Ar_";

		/// <summary>
		/// Set once in the constructor and never changed afterwards.
		/// </summary>
		public SqlConnectionInfo ConnectionInfo { get; } 

		/// <summary>
		/// Unlike the three tables below, this one is assigned in the constructor body. The
		/// property initializers below run before that body, and they can use TablePrefix because
		/// it is static.
		/// </summary>
		public DbTable ActivityTable { get; }

		public DbTable TimelineSummaryTable { get; } = ActivityReportTables.TimelineSummaryTable(TablePrefix);

		public DbTable CommonGroupTable { get; } = ActivityReportTables.CommonGroupTable(TablePrefix);

		public DbTable CommonGroupListTable { get; } = ActivityReportTables.CommonGroupListTable(TablePrefix);

		public SqliteActivityReportDatabaseProvider(IGlobalAppSettingsSnapshot appSettingsSnapshot, ISqliteConnectionStringFactory connectionStringFactory)
		{
			// Passes the reporting database type and the file name "ManicTimeReports.db" to the
			// settings snapshot, which resolves the actual connection string through the factory.
			ConnectionInfo = appSettingsSnapshot.GetSqliteConnectionString(connectionStringFactory, DatabaseTypes.Reporting, "ManicTimeReports.db");

			ActivityTable = ActivityReportTables.ActivityTable(TablePrefix);
		}

		/// <summary>
		/// Rewrites every mutable column of the single row keyed by (ReportId, ActivityId).
		/// SourceId is not in the set list, so its stored value is kept. The caller must bind all
		/// eighteen @ parameters, or the missing ones fail when the command runs.
		/// </summary>
		public string UpdateActivitySql()
		{
			return $@"update {TablePrefix}Activity set Name = @Name, GroupId = @GroupId, CommonGroupId = @CommonGroupId, GroupListId = @GroupListId, CommonGroupListId = @CommonGroupListId, IsActive = @IsActive, IsBillable = @IsBillable, StartLocalTime = @StartLocalTime, StartUtcTime = @StartUtcTime, EndLocalTime = @EndLocalTime, EndUtcTime = @EndUtcTime, Notes = @Notes, RelatedActivityId = @RelatedActivityId, CurrentChangeSequence = @CurrentChangeSequence,CurrentChangeRandomValue = @CurrentChangeRandomValue, Other = @Other, Status = @Status where ReportId = @ReportId and ActivityId = @ActivityId";
		}

		/// <summary>
		/// Matches on GroupListId rather than ActivityId, so one execution renames every activity
		/// of that group list in the report.
		/// </summary>
		public string UpdateActivityNamesSql()
		{
			return $"update {TablePrefix}Activity set Name = @Name, IsBillable = @IsBillable where ReportId = @ReportId and GroupListId = @GroupListId";
		}

		/// <summary>
		/// Spreads a resolved common id to every activity of one group within a report.
		/// </summary>
		public string UpdateActivityCommonGroupIdsSql()
		{
			return $"update {TablePrefix}Activity set CommonGroupId = @CommonGroupId where ReportId = @ReportId and GroupId = @GroupId";
		}

		/// <summary>
		/// Same pattern as the previous method, but for group lists.
		/// </summary>
		public string UpdateActivityCommonGroupListIdsSql()
		{
			return $"update {TablePrefix}Activity set CommonGroupListId = @CommonGroupListId where ReportId = @ReportId and GroupListId = @GroupListId";
		}

		public string DeleteActivitySql() => $"delete from {TablePrefix}Activity where ReportId = @ReportId and ActivityId = @ActivityId";

		public string DeleteActivityWhereEndTimeBeforeMinTimeSql()
		{
			return $"delete from {TablePrefix}Activity where ReportId = @ReportId and EndLocalTime <= @minTime";
		}

		public string DeleteActivityByHourWhereEndTimeBeforeMinTimeSql()
		{
			return $"delete from {TablePrefix}ActivityByHour where ReportId = @ReportId and Hour < @minTime";
		}

		/// <summary>
		/// TimelineSummary holds one row per report, holding the first and last activity overall
		/// and the first and last active activity.
		/// </summary>
		public string UpdateTimelineSummarySql()
		{
			return $"update {TablePrefix}TimelineSummary set " +
					"StartActivityId = @StartActivityId, " +
					"StartLocalTime = @StartLocalTime, " +
					"StartUtcTime = @StartUtcTime, " +
					"EndActivityId = @EndActivityId, " +
					"EndLocalTime = @EndLocalTime, " +
					"EndUtcTime = @EndUtcTime, " +
					"ActiveStartActivityId = @ActiveStartActivityId, " +
					"ActiveStartLocalTime = @ActiveStartLocalTime, " +
					"ActiveStartUtcTime = @ActiveStartUtcTime, " +
					"ActiveEndActivityId = @ActiveEndActivityId, " +
					"ActiveEndLocalTime = @ActiveEndLocalTime, " +
					"ActiveEndUtcTime = @ActiveEndUtcTime " +
					"where ReportId = @ReportId";
		}

		public string DeleteGroupTimesByDayBeforeMinTimeSql(byte reportGroupType)
		{
			return $"delete from {GetGroupTimeTableName(ActivityReportTimeGrouping.ByHour, reportGroupType)} where ReportId = @ReportId and Hour < @minTime";
		}

		public string DeleteGroupTimesByYearBeforeMinTimeSql(byte reportGroupType)
		{
			return $"delete from {GetGroupTimeTableName(ActivityReportTimeGrouping.ByYear, reportGroupType)} where ReportId = @ReportId and Hour < @minTimeYear";
		}

		public string UpdateActivityWhereStartTimeBeforeMinTimeSql()
		{
			return $"update {TablePrefix}Activity set " +
					"StartLocalTime = @minTime, " +
					"StartUtcTime = datetime(strftime('%s', @minTime) - (strftime('%s', StartLocalTime) - strftime('%s', StartUtcTime)), 'unixepoch')" +
					"where ReportId = @ReportId and StartLocalTime < @minTime and EndLocalTime > @minTime";
		}

		/// <summary>
		/// Removes year buckets that the subtraction in UpdateReportGroupTypeByYearBeforeMinTimeSql
		/// has brought to exactly zero.
		/// </summary>
		public string DeleteGroupTimesByYearWhereTotalSecondsZeroSql(byte reportGroupType)
		{
			return $"delete from {GetGroupTimeTableName(ActivityReportTimeGrouping.ByYear, reportGroupType)} " +
					"where ReportId = @ReportId and TotalSeconds = 0";
		}

		public string UpdateReportGroupTypeByYearBeforeMinTimeSql(byte reportGroupType)
		{
			return $"update {GetGroupTimeTableName(ActivityReportTimeGrouping.ByYear, reportGroupType)} set TotalSeconds = TotalSeconds - " +
					"(select TotalSeconds " +
						$"from(   select ReportId, Hour, DayOfWeek, CommonId, sum(TotalSeconds) TotalSeconds   from   (       select ReportId, datetime(date(@minTimeYear), time(Hour)) Hour, case when strftime('%w', Hour) = '0' then 7 else strftime('%w', Hour) end DayOfWeek, CommonId, TotalSeconds      from {GetGroupTimeTableName(ActivityReportTimeGrouping.ByHour, reportGroupType)}       where ReportId = @ReportId and Hour < datetime(@minTime) and  Hour >= @minTimeYear   )   group by ReportId, Hour, DayOfWeek, CommonId)" +
						"t where t.ReportId = " +
						$"{GetGroupTimeTableName(ActivityReportTimeGrouping.ByYear, reportGroupType)}.ReportId and t.Hour = " +
						$"{GetGroupTimeTableName(ActivityReportTimeGrouping.ByYear, reportGroupType)}.Hour and t.DayOfWeek = " +
						$"{GetGroupTimeTableName(ActivityReportTimeGrouping.ByYear, reportGroupType)}.DayOfWeek " +
						" and t.CommonId = " +
						$"{GetGroupTimeTableName(ActivityReportTimeGrouping.ByYear, reportGroupType)}.CommonId) where(ReportId, Hour, DayOfWeek, CommonId) in (   select ReportId, datetime(date(@minTimeYear), time(Hour)) Hour,        case when strftime('%w', Hour) = '0' then 7 else strftime('%w', Hour) end DayOfWeek, CommonId  " +
						$"from {GetGroupTimeTableName(ActivityReportTimeGrouping.ByHour, reportGroupType)}   where ReportId = @ReportId and Hour < datetime(@minTime) and Hour >= @minTimeYear)";
		}

		/// <summary>
		/// The helper receives the table name and key column and decides which rows count as
		/// garbage.
		/// </summary>
		public string CollectActivityGarbageSql() => SqliteReportDatabaseProviderHelper.CollectTableGarbageSql($"{TablePrefix}Activity", "ActivityId");

		public string CollectActivityByHourGarbageSql() => SqliteReportDatabaseProviderHelper.CollectTableGarbageSql(ActivityReportTables.GetActivityTimeTableName(TablePrefix), "Hour");

		public string CollectTimelineSummaryGarbageSql() => SqliteReportDatabaseProviderHelper.CollectTableGarbageSql($"{TablePrefix}TimelineSummary", "ReportId");

		/// <summary>
		/// Selects the same twenty columns, in the same order, as the other full-activity selects
		/// in this class.
		/// </summary>
		public string GetActivitySql()
		{
			return $"select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, CurrentChangeSequence, CurrentChangeRandomValue, Other, Status from {TablePrefix}Activity where ReportId = @ReportId and ActivityId = @ActivityId";
		}

		/// <summary>
		/// With onlyActive, a null IsActive counts as active. StartTime ordering takes the earliest
		/// start; any other field takes the latest end, descending. ActivityId breaks ties, so
		/// equal times still give one fixed row, and limit 1 returns only that row.
		/// </summary>
		public string GetFirstOrLastActivitySql(bool onlyActive, FirstActivityOrder order)
		{
			return $"select ActivityId, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, IsActive from {TablePrefix}Activity where ReportId = @ReportId " +
					$"{(onlyActive ? "and (IsActive = 1 or IsActive is null) " : "")}" +
					$"and {ActivityStatusSqlHelper.ExcludeDraftsPredicate("")} " +
					$"{(order.Field == ActivityField.StartTime ? "order by StartLocalTime, ActivityId " : "order by EndLocalTime desc, ActivityId desc ")}" +
					"limit 1";
		}

		public string GetActivitiesSql(
			IEnumerable<string> reportIdParameters,
			DateTime? fromTime,
			DateTime? toTime,
			ActivityReader.EnumerateActivitiesOrder order,
			ActivityReader.ActivityStatusFilter statusFilter)
		{
			// Duration() makes reversed bounds count the same as ordered ones. Example: a 3-day
			// span takes the hour-table path, which binds @FromHour and @ToHour. An 11-day span,
			// or a missing bound, falls through to the direct Activity scan, which binds @FromTime
			// and @ToTime.
			if (fromTime != null && toTime != null && toTime.Value.Subtract(fromTime.Value).Duration() <= TimeSpan.FromDays(10))
			{
				// The "a." prefix is needed because the joined query has two sources. A null
				// predicate means no status filter, so no where clause is added.
				var activityPredicate = ActivityStatusSqlHelper.Predicate(statusFilter, "a.");
				// distinct collapses an activity spanning several hours into one id before the
				// join. Each reportIdParameters entry is a parameter name, and "@" is prepended
				// here.
				return
					$"select a.ReportId, a.ActivityId, a.Name, a.GroupId, a.CommonGroupId, a.GroupListId, a.CommonGroupListId, a.IsActive, a.IsBillable, a.StartLocalTime, a.StartUtcTime, a.EndLocalTime, a.EndUtcTime, a.Notes, a.RelatedActivityId, a.SourceId, a.CurrentChangeSequence, a.CurrentChangeRandomValue, a.Other, a.Status from " +
					"(select distinct ReportId, ActivityId from " +
					$"{ActivityReportTables.GetActivityTimeTableName(TablePrefix)} ah " +
					$"where ah.ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))}) and ah.Hour between @FromHour and @ToHour) ah " +
					$"left join {TablePrefix}Activity a on ah.ReportId = a.ReportId and ah.ActivityId = a.ActivityId " +
					(activityPredicate != null ? $"where {activityPredicate} " : string.Empty) +
					(order == null
						? null
						: "order by " +
							(order.Field == ActivityReader.EnumerateActivitiesOrderField.ActivityStartTime ? "StartLocalTime" : "EndLocalTime") +
							(order.Direction == ActivityReader.EnumerateActivitiesOrderDirection.Ascending ? "" : " desc"));
			}

			// This predicate uses no prefix because only the Activity table is queried.
			var statusPredicate = ActivityStatusSqlHelper.Predicate(statusFilter, "");
			return
				$"select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, CurrentChangeSequence, CurrentChangeRandomValue, Other, Status from {TablePrefix}Activity " +
				$" where ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
				(toTime != null ? "and StartLocalTime < @ToTime " : "") +
				(fromTime != null ? "and EndLocalTime > @FromTime " : "") +
				(statusPredicate != null ? $"and {statusPredicate} " : string.Empty) +
				(order != null
						? "order by " +
							(order.Field == ActivityReader.EnumerateActivitiesOrderField.ActivityStartTime ? "StartLocalTime" : "EndLocalTime") +
							(order.Direction == ActivityReader.EnumerateActivitiesOrderDirection.Ascending ? "" : " desc")
						: null);
		}

		public string GetProductivityActivitiesSql(IEnumerable<int> reportIds)
		{
			var sb = new StringBuilder();
			sb.AppendLine($"with ReportIds(ReportId) as (values {string.Join(',', reportIds.Select(id => $"({id})"))})");
			sb.AppendLine($"select a.CommonGroupId, a.StartLocalTime, a.EndLocalTime from {TablePrefix}Activity a");
			sb.AppendLine("join ReportIds r on r.ReportId = a.ReportId");
			sb.AppendLine("where a.StartLocalTime < @ToTime and a.EndLocalTime > @FromTime");
			sb.AppendLine($"and {ActivityStatusSqlHelper.ExcludeDraftsPredicate("a.")}");
			return sb.ToString();
		}

		/// <summary>
		/// Same inline values-CTE pattern, keyed by common group id.
		/// </summary>
		public string GetProductivityCommonGroupsSql(IEnumerable<int> commonGroupIds)
		{
			var sb = new StringBuilder();
			sb.AppendLine("with CommonIds(CommonId) as (");
			sb.AppendLine($"values {string.Join(',', commonGroupIds.Select(id => $"({id})"))})");
			sb.AppendLine($"select cg.CommonId, cg.ReportGroupType, cg.Key from {TablePrefix}CommonGroup cg");
			sb.AppendLine("join CommonIds i on i.CommonId = cg.CommonId");
			return sb.ToString();
		}

		public string GetLastCreatedActivitiesSql() => $"select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, CurrentChangeSequence, CurrentChangeRandomValue, Other, Status from {TablePrefix}Activity where ReportId = @ReportId order by ActivityId desc limit @ActivityCount";

		public string GetActivitiesByIdsSql(IEnumerable<string> activityIdParameters)
		{
			return $"select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, CurrentChangeSequence, CurrentChangeRandomValue, Other, Status from {TablePrefix}Activity " +
				$" where ReportId = @ReportId and ActivityId in ({string.Join(", ", activityIdParameters.Select(p => "@" + p))})";
		}

		public string GetActivitiesByGroupIdsSql(IEnumerable<string> groupIdParameters)
		{
			return $"select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, CurrentChangeSequence, CurrentChangeRandomValue, Other, Status from {TablePrefix}Activity " +
				$" where ReportId = @ReportId and GroupId in ({string.Join(", ", groupIdParameters.Select(p => "@" + p))})";
		}

		/// <summary>
		/// Both arguments are parameter names without "@". A null maxActivityIdParameter removes
		/// the inclusive upper bound on ActivityId.
		/// </summary>
		public string GetActivityIdStartEndByGroupIdSql(string groupIdParameter, string maxActivityIdParameter)
		{
			return $"select ActivityId, StartLocalTime, EndLocalTime from {TablePrefix}Activity " +
				$" where ReportId = @ReportId and GroupId=@" + groupIdParameter + (maxActivityIdParameter != null ? $" and ActivityId <= @{maxActivityIdParameter}" : string.Empty);
		}

		public string GetActivitiesByGroupListIdsSql(IEnumerable<string> groupListIdParameters)
		{
			return $"select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, CurrentChangeSequence, CurrentChangeRandomValue, Other, Status from {TablePrefix}Activity " +
				$" where ReportId = @ReportId and GroupListId in ({string.Join(", ", groupListIdParameters.Select(p => "@" + p))})";
		}

		/// <summary>
		/// Uses the same two paths as GetActivitiesSql, but switches at 1 day instead of 10. Both
		/// paths exclude drafts, and neither orders the rows.
		/// </summary>
		public string GetActiveTimeActivitiesSql(IEnumerable<string> reportIdParameters, DateTime fromTime, DateTime toTime)
		{
			if (toTime.Subtract(fromTime).Duration() <= TimeSpan.FromDays(1))
			{
				return "select a.ReportId, a.Name, a.GroupListId, a.IsActive, a.StartLocalTime, a.EndLocalTime from " +
					"(" +
					"     select distinct ReportId, ActivityId " +
					$"    from {ActivityReportTables.GetActivityTimeTableName(TablePrefix)} ah " +
					$"    where ah.ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))})" +
					"         and ah.Hour between @FromHour and @ToHour " +
					$" ) ah left join {TablePrefix}Activity a on ah.ReportId = a.ReportId and ah.ActivityId = a.ActivityId" +
					$" where {ActivityStatusSqlHelper.ExcludeDraftsPredicate("a.")}";
			}

			return $"select ReportId, Name, GroupListId, IsActive, StartLocalTime, EndLocalTime from {TablePrefix}Activity" +
					$" where ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))})" +
					$" and StartLocalTime < @ToTime and EndLocalTime > @FromTime and {ActivityStatusSqlHelper.ExcludeDraftsPredicate("")}";
		}

		/// <summary>
		/// Reads precomputed bounds from TimelineSummary instead of aggregating over Activity.
		/// onlyActive selects the Active* columns.
		/// </summary>
		public string GetFirstLastActivitiesSql(IEnumerable<string> reportIdParameters, bool onlyActive)
		{
			if (onlyActive)
			{
				return $"select ReportId, ActiveStartLocalTime, ActiveEndLocalTime from {TablePrefix}TimelineSummary " +
						$"where ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))}) ";
			}

			return $"select ReportId, StartLocalTime, EndLocalTime from {TablePrefix}TimelineSummary " +
					$"where ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))}) ";
		}

		/// <summary>
		/// A null commonIdParameters drops the tag filter entirely. With inverse, the filter
		/// becomes "not in", so the bounds come from activities outside the listed group lists.
		/// </summary>
		public string GetFirstLastActivitiesFromTagsSql(IEnumerable<string> reportIdParameters, IEnumerable<string> commonIdParameters, bool inverse)
		{
			var commonIdCondition = commonIdParameters != null
				? $"and CommonGroupListId {(inverse ? "not " : "")} in ({string.Join(",", commonIdParameters.Select(p => "@" + p))}) "
				: string.Empty;

			return
				$"select ReportId, Min(StartLocalTime) as MinLocalTime, Max(EndLocalTime) as MaxLocalTime from {TablePrefix}Activity " +
				$"where ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
				$"{commonIdCondition}" +
				$"and {ActivityStatusSqlHelper.ExcludeDraftsPredicate("")} " +
				"group by ReportId";
		}

		/// <summary>
		/// Same split as GetActiveTimeActivitiesSql, switching at 1 day, but returns group ids and
		/// UTC times instead of names. Drafts are excluded on both paths.
		/// </summary>
		public string GetActivityTimesSql(IEnumerable<string> reportIdParameters, DateTime? fromTime, DateTime? toTime)
		{
			if (fromTime != null && toTime != null &&
				toTime.Value.Subtract(fromTime.Value).Duration() <= TimeSpan.FromDays(1))
			{
				return "select a.ReportId, a.GroupId, a.CommonGroupId, a.IsActive, a.StartLocalTime, a.StartUtcTime, a.EndLocalTime, a.EndUtcTime from " +
					"(" +
					"     select distinct ReportId, ActivityId " +
					$"    from {ActivityReportTables.GetActivityTimeTableName(TablePrefix)} ah " +
					$"    where ah.ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))})" +
					"         and ah.Hour between @FromHour and @ToHour " +
					$" ) ah left join {TablePrefix}Activity a on ah.ReportId = a.ReportId and ah.ActivityId = a.ActivityId" +
					$" where {ActivityStatusSqlHelper.ExcludeDraftsPredicate("a.")}";
			}

			return
				$"select ReportId, GroupId, CommonGroupId, IsActive, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime from {TablePrefix}Activity " +
				$" where ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
				(toTime != null ? "and StartLocalTime < @ToTime " : "") +
				(fromTime != null ? "and EndLocalTime > @FromTime " : "") +
				$"and {ActivityStatusSqlHelper.ExcludeDraftsPredicate("")}";
		}

		public string GetTimelineSummarySql()
		{
			return $"select ReportId, StartActivityId, StartLocalTime, StartUtcTime, EndActivityId, EndLocalTime, EndUtcTime, ActiveStartActivityId, ActiveStartLocalTime, ActiveStartUtcTime, ActiveEndActivityId, ActiveEndLocalTime, ActiveEndUtcTime from {TablePrefix}TimelineSummary where ReportId = @ReportId";
		}

		/// <summary>
		/// Grouping by Name and Notes as well as GroupListId means one group list can return
		/// several rows if its name or notes differ across activities. Max(CurrentChangeSequence)
		/// in each row shows which combination changed last.
		/// </summary>
		public string GetLatestGroupListSql(IEnumerable<string> reportIdParameters)
		{
			return $"select ReportId,GroupListId, Name, Notes, Max(CurrentChangeSequence) as LatestChange from {TablePrefix}Activity " +
				$"where ReportId in ({string.Join(", ", reportIdParameters.Select(p => "@" + p))}) " +
				$"and {ActivityStatusSqlHelper.ExcludeDraftsPredicate("")} " +
				"group by ReportId, GroupListId, Name, Notes";
		}

		public string GetUsedGroupListIdsSql()
		{
			return $"select distinct GroupListId from {TablePrefix}Activity " +
				" where ReportId = @ReportId ";
		}

		public DbTable ActivityTimeTableByHour()
		{
			return ActivityReportTables.ActivityTimeTable(TablePrefix);
		}

		public string DeleteActivityTimeByHourSql(int? queryIndex)
		{
			return
				$"delete from {ActivityReportTables.GetActivityTimeTableName(TablePrefix)} where " +
				$"ReportId = @ReportId{queryIndex} and " +
				$"Hour = @Hour{queryIndex} and " +
				$"ActivityId = @ActivityId{queryIndex}";
		}

		public string GetCommonGroupIdsSql(IEnumerable<string> keyHashParameters)
		{
			return $"select CommonId, KeyHash from {TablePrefix}CommonGroup " +
				$"where ReportGroupType = @ReportGroupType and KeyHash in ({string.Join(",", keyHashParameters.Select(p => "@" + p))})";
		}

		/// <summary>
		/// The Icon16 and Icon32 assignments are included only when their flag is set; otherwise
		/// the stored icons stay as they are. The queryIndex suffix works as in
		/// DeleteActivityTimeByHourSql. Key is written in brackets so it is read as a column name.
		/// </summary>
		public string UpdateCommonGroupSql(int? queryIndex, bool updateIcon16, bool updateIcon32)
		{

			return $"update {TablePrefix}CommonGroup set ReportGroupType = @ReportGroupType{queryIndex}, KeyHash = @KeyHash{queryIndex}, " +
					$"GroupType = @GroupType{queryIndex}, [Key] = @Key{queryIndex}, Name = @Name{queryIndex}, Color = @Color{queryIndex}, " +
					$"{(updateIcon16 ? $"Icon16 = @Icon16{queryIndex}, " : "")}" +
					$"{(updateIcon32 ? $"Icon32 = @Icon32{queryIndex}, " : "")}" +
					$"IsBillable = @IsBillable{queryIndex}, UpperKey = @UpperKey{queryIndex} " +
					$"where CommonId = @CommonId{queryIndex}";
		}

		/// <summary>
		/// Anti-join: the left join on (ReportGroupType, KeyHash) leaves gtg columns null for
		/// CommonGroup rows with no Group row, and exactly those rows are deleted.
		/// </summary>
		public string ColllectCommonGroupGarbageSql()
		{
			return $"delete from {TablePrefix}CommonGroup where CommonId in " +
				$"(select dg.CommonId from {TablePrefix}CommonGroup dg " +
				$"left join {TablePrefix}Group gtg on dg.ReportGroupType = gtg.ReportGroupType and dg.KeyHash = gtg.KeyHash " +
				"where gtg.ReportGroupType is null)";
		}

		public string GetCommonGroupListIdsSql(IEnumerable<string> keyHashParameters)
		{
			return $"select CommonId, KeyHash from {TablePrefix}CommonGroupList " +
				$"where ReportGroupType = @ReportGroupType and KeyHash in ({string.Join(",", keyHashParameters.Select(p => "@" + p))})";
		}

		/// <summary>
		/// Maps each group list of one report to its common id.
		/// </summary>
		public string GetCommonGroupListIdMapSql()
		{
			return $"select CommonId, GroupListId from {TablePrefix}GroupList " +
				"where ReportId = @ReportId ";
		}

		public string GetGroupListUsageCountSql()
		{
			return $"select GroupListId, count(*) from {TablePrefix}Activity where ReportId = @ReportId group by GroupListId";
		}

		/// <summary>
		/// Reads the by-day tag list table, returning the latest hour and total seconds per common
		/// id of the report.
		/// </summary>
		public string GetCommonGroupListUsageTimeSummarySql()
		{
			return $"select CommonId, max(Hour), sum(TotalSeconds) from {TablePrefix}TagListByDay " +
					"where ReportId = @ReportId group by CommonId";
		}

		public string UpdateCommonGroupListSql()
		{
			return $"update {TablePrefix}CommonGroupList set ReportGroupType = @ReportGroupType, KeyHash = @KeyHash, [Key] = @Key, Name = @Name, Color = @Color, IsBillable = @IsBillable, UpperKey = @UpperKey where CommonId = @CommonId";
		}

		/// <summary>
		/// Same anti-join as ColllectCommonGroupGarbageSql, between CommonGroupList and GroupList.
		/// </summary>
		public string CollectCommonGroupListGarbageSql()
		{
			return $"delete from {TablePrefix}CommonGroupList where CommonId in " +
				$"(select dgl.CommonId from {TablePrefix}CommonGroupList dgl " +
				$"left join {TablePrefix}GroupList gtgl on dgl.ReportGroupType = gtgl.ReportGroupType and dgl.KeyHash = gtgl.KeyHash " +
				"where gtgl.ReportGroupType is null)";
		}

		public DbTable GroupTimeTable(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
		{
			return ActivityReportTables.GroupTimeTable(TablePrefix, timeTableRule, reportGroupType);
		}

		public string GetGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, IEnumerable<string> hourParameters)
		{
			return $"select Hour, CommonId, TotalSeconds{GetDayOfWeekColumn(timeTableRule)} " +
				$"from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
				$"where ReportId = @ReportId {GetDayOfWeekCondition(timeTableRule, "@")} " +
				$"and Hour in ({string.Join(",", hourParameters.Select(p => "@" + p))})";
		}

		/// <summary>
		/// Self-join that pairs rows of the old and new common id at the same hour, and the same
		/// weekday where present. It returns both totals side by side for every slot that both ids
		/// already occupy.
		/// </summary>
		public string GetGroupTimeDuplicatesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
		{
			return $"select gto.Hour, gto.TotalSeconds, gtn.TotalSeconds{GetDayOfWeekColumn(timeTableRule, "gto.")} " +
					$"from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} gto " +
					$"join {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} gtn " +
					$"on gto.ReportId = gtn.ReportId and gto.Hour = gtn.Hour {GetDayOfWeekCondition(timeTableRule, "gto.", "gtn.")} " +
					"where gto.ReportId = @ReportId and gto.CommonId = @OldCommonId and gtn.CommonId = @NewCommonId";
		}

		public DbQuery UpdateGroupTimeQuery(
			ActivityReportTimeTableRule timeTableRule,
			byte reportGroupType,
			int totalSeconds,
			int reportId,
			DateTime hour,
			int? dayOfWeek,
			int commonId)
		{
			// Unlike the other statements, all values here are written inline as literals. The
			// hour is formatted with the invariant culture as "yyyy-MM-dd HH:mm:ss", the same text
			// form SQLite's datetime() produces, so equality with the stored Hour text holds. The
			// weekday test is added only when dayOfWeek is non-null, and the rule is not consulted
			// for it.
			return DbQuery.Create(
				$"update {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} set TotalSeconds = {totalSeconds} " +
				$"where ReportId = {reportId} and  " +
				$"Hour = '{hour.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)}' {GetDayOfWeekCondition(dayOfWeek)} and " +
				$"CommonId = {commonId}");
		}

		public string DeleteGroupTimeSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, int? queryIndex)
		{
			return
				$"delete from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
				$"where ReportId = @ReportId{queryIndex} and " +
				$"Hour = @Hour{queryIndex} {GetDayOfWeekCondition(timeTableRule, "@", "", queryIndex?.ToString())} and " +
				$"CommonId = @CommonId{queryIndex}";
		}

		/// <summary>
		/// Removes every row of one common id in one report across the whole table.
		/// </summary>
		public string DeleteGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
		{
			return $"delete from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
					"where ReportId = @ReportId and CommonId = @CommonId";
		}

		/// <summary>
		/// Narrows the delete to the listed hours. The weekday parameter, when present, is bound
		/// once for all of them.
		/// </summary>
		public string DeleteGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, IEnumerable<string> hourParameters)
		{
			return $"delete from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
					$"where ReportId = @ReportId and Hour in ({string.Join(",", hourParameters.Select(p => "@" + p))}) " +
					$"{GetDayOfWeekCondition(timeTableRule, "@")} and CommonId = @CommonId";
		}
		public string CopyGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte oldReportGroupType, byte newReportGroupType)
		{
			return $"insert into {GetGroupTimeTableName(timeTableRule.TimeGrouping, newReportGroupType)}" +
					$"(ReportId, Hour{GetDayOfWeekColumn(timeTableRule)}, CommonId, TotalSeconds)" +
					$"select ReportId, Hour{GetDayOfWeekColumn(timeTableRule)}, @NewCommonId, TotalSeconds " +
					$"from {GetGroupTimeTableName(timeTableRule.TimeGrouping, oldReportGroupType)} " +
					"where ReportId = @ReportId and CommonId = @OldCommonId";
		}

		public string MoveGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
		{
			return $"update {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
					"set CommonId = @NewCommonId where ReportId = @ReportId and CommonId = @OldCommonId";
		}

		public string CollectTimeGarbageSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType) => SqliteReportDatabaseProviderHelper.CollectTableGarbageSql(GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType), "Hour");

		/// <summary>
		/// The parameters are ORed LIKE patterns against UpperKey, so any wildcard has to be part
		/// of the bound value.
		/// </summary>
		public string GetCommonGroupListSql(IEnumerable<string> keyStartParameters)
		{
			return $"select CommonId, ReportGroupType, KeyHash, [Key], Name, Color, IsBillable from {TablePrefix}CommonGroupList " +
				$"where ReportGroupType = @ReportGroupType and ({string.Join(" or ", keyStartParameters.Select(p => "UpperKey like @" + p))})";
		}

		/// <summary>
		/// For each matching CommonId, the inner query picks the highest ReportId among the user's
		/// timelines, and the outer join returns that report's GroupList row. Example: a common id
		/// present in reports 2 and 9 yields report 9's row.
		/// </summary>
		public string GetUserCommonGroupListSql(IEnumerable<string> keyStartParameters)
		{
			return $"select gl.CommonId, gl.ReportGroupType, gl.KeyHash, gl.[Key], gl.Name, gl.Color, gl.IsBillable from {TablePrefix}GroupList gl " +
				"join (" +
				"  select gl.CommonId, max(gl.ReportId) ReportId" +
				$"  from {TablePrefix}GroupList gl " +
				$"  join {TablePrefix}Timeline t on t.ReportId = gl.ReportId " +
				$"  join {TablePrefix}CommonGroupList cgl on gl.CommonId = cgl.CommonId" +
				"  where t.OwnerId = @UserId and cgl.ReportGroupType = @ReportGroupType " +
				$"  and ({string.Join(" or ", keyStartParameters.Select(p => "cgl.UpperKey like @" + p))}) "+
				"  group by gl.CommonId) t " +
				$"on t.ReportId = gl.ReportId and t.CommonId = gl.CommonId";
		}

		/// <summary>
		/// Common ids are written inline, not bound.
		/// </summary>
		public string GetCommonGroupListSql(IEnumerable<int> commonIds)
		{
			return $"select CommonId, ReportGroupType, KeyHash, [Key], Name, Color,IsBillable from {TablePrefix}CommonGroupList " +
				$"where CommonId in ({string.Join(", ", commonIds)})";
		}

		public string GetUserCommonGroupListSql(IEnumerable<int> commonIds)
		{
			return $"select gl.CommonId, gl.ReportGroupType, gl.KeyHash, gl.[Key], gl.Name, gl.Color, gl.IsBillable from {TablePrefix}GroupList gl " +
				"join (" +
				"  select gl.CommonId, max(gl.ReportId) ReportId" +
				$"  from {TablePrefix}GroupList gl " +
				$"  join {TablePrefix}Timeline t on t.ReportId = gl.ReportId " +
				$"  where t.OwnerId = @UserId and gl.CommonId in ({string.Join(", ", commonIds)}) " +
				"  group by gl.CommonId) t " +
				$"on t.ReportId = gl.ReportId and t.CommonId = gl.CommonId";
		}

		/// <summary>
		/// Unions one TagListBy{TimeGrouping} slice per hourQueryByTable entry. Each slice's
		/// TotalSeconds is preceded by the entry's HourSign text, and the outer query sums the
		/// slices. Report and common id filters apply only in the outer query. A null commonIds
		/// leaves common ids unfiltered.
		/// </summary>
		public string GetQueryTimesSql(
			int[] reportIds,
			string selectColumn,
			string groupByColumn,
			Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
			int[] commonIds,
			int[] hoursOfDay,
			DayOfWeek[] daysOfWeek,
			DayStartShift dayStartShift)
		{
			var sb = new StringBuilder();
			// Example: groupByColumn "Date", such as the column from GetHourOfDayColumnSql, gives
			// "CommonId, Date". selectColumn has to supply a column with that name in every slice.
			var groupBySql = string.IsNullOrEmpty(groupByColumn) ? "CommonId" : "CommonId, " + groupByColumn;
			sb.AppendLine($"select sum(TotalSeconds) TotalSeconds, {groupBySql}");
			sb.AppendLine("from (");
			// Ensures "union all" is written only between slices.
			var first = true;

			foreach (var hourQuery in hourQueryByTable)
			{
				if (first)
				{
					first = false;
				}
				else
				{
					sb.AppendLine("union all");
				}

				sb.AppendLine($"select ReportId, CommonId, {hourQuery.Key.HourSign}TotalSeconds");

				if (!string.IsNullOrEmpty(selectColumn))
				{
					sb.Append($", {selectColumn}");
				}

				sb.AppendLine(
					$" from {TablePrefix}TagListBy{hourQuery.Key.TimeGrouping} where ");

				// Null entries are dropped and the rest are parenthesized and joined with "and".
				// The hour-of-day test here uses the unshifted Hour, while the weekday test
				// applies dayStartShift.
				var conditions = new[]
				{
					   HourConditionBuilder.GetHourConditions(hourQuery.Value, false),
					   GetHourOfDaySql(hoursOfDay),
					   GetDayOfWeekSql(daysOfWeek, dayStartShift)
				   };

				sb.AppendLine(string.Join(" and ", conditions.Where(c => c != null).Select(c => "(" + c + ")")));
			}

			sb.AppendLine($") t where ReportId in ({string.Join(",", reportIds)})");

			if (commonIds != null)
			{
				sb.AppendLine($" and CommonId in ({string.Join(",", commonIds)})");
			}

			sb.AppendLine($"group by {groupBySql}");
			return sb.ToString();
		}

		/// <summary>
		/// Moves Hour back by the day-start shift before taking the hour. Example: a shift of 4
		/// hours turns 03:00 into 23:00 of the previous day, giving 23.
		/// </summary>
		public string GetHourOfDayColumnSql(DayStartShift dayStartShift) => $"cast(strftime('%H',datetime(Hour,'{-dayStartShift.Hours} hours')) as integer) Date";

		/// <summary>
		/// A null array returns null, and every caller drops null conditions, so the filter simply
		/// disappears.
		/// </summary>
		public string GetHourOfDaySql(int[] hoursOfDay)
		{
			if (hoursOfDay == null)
			{
				return null;
			}

			return $"cast(strftime('%H',Hour) as integer) in ({string.Join(",", hoursOfDay)})";
		}

		/// <summary>
		/// %w numbers Sunday as 0, the same as DayOfWeek cast to int. Example: with a 4-hour shift,
		/// Monday 02:00 becomes Sunday 22:00 and counts as 0.
		/// </summary>
		public string GetDayOfWeekSql(DayOfWeek[] daysOfWeek, DayStartShift dayStartShift)
		{
			if (daysOfWeek == null)
			{
				return null;
			}

			return $"cast(strftime('%w', datetime(Hour, '{-dayStartShift.Hours} hours')) as integer) in ({string.Join(",", daysOfWeek.Cast<int>())})";
		}

		public string GetDateSql(string hourColumn, ReportQueries.GroupByTime dateType, DayOfWeek firstDayOfWeek, DayStartShift dayStartShift)
		{
			switch (dateType)
			{
				case ReportQueries.GroupByTime.Day:
					// The day is the date of the shifted hour, so hours before the day start
					// belong to the previous day.
					return $"date({hourColumn}, '{-dayStartShift.Hours} hours')";
				case ReportQueries.GroupByTime.Week:
					// Going back 6 days and then forward to weekday N lands on the last N on or
					// before the shifted date. Example: with Monday (1) as first day, any
					// Wednesday maps to the Monday two days earlier.
					return $"date({hourColumn},'-6 days', '{-dayStartShift.Hours} hours','weekday {(int)firstDayOfWeek}')";
				case ReportQueries.GroupByTime.Month:
					// Builds YYYY-MM-01 from the shifted time, so the first hours of a month
					// before the day start fall into the previous month.
					return $"date(strftime('%Y', datetime({hourColumn}, '{-dayStartShift.Hours} hours'))||'-'||strftime('%m', datetime({hourColumn}, '{-dayStartShift.Hours} hours'))||'-01')";
				case ReportQueries.GroupByTime.Year:
					return $"date(strftime('%Y', datetime({hourColumn}, '{-dayStartShift.Hours} hours'))||'-01-01')";
				default:
					throw new ArgumentOutOfRangeException(nameof(dateType));
			}
		}

		/// <summary>
		/// Key hashes are written inline inside single quotes, and the group type inline as a
		/// number.
		/// </summary>
		public string GetGroupReportCommonGroupsSql(IEnumerable<string> keyHashBatch, byte reportGroupType)
		{
			return $"select CommonId, ReportGroupType, KeyHash, GroupType, [Key], Name, Color, Icon16, Icon32, IsBillable from {TablePrefix}CommonGroup " +
					$"where KeyHash in ({string.Join(", ", keyHashBatch.Select(h => '\'' + h + '\''))}) " +
					$"and ReportGroupType = {reportGroupType}";
		}

		public string GetGroupReportUserCommonGroupsSql(IEnumerable<string> keyHashBatch, byte reportGroupType)
		{
			return $"select g.CommonId, g.ReportGroupType, g.KeyHash, g.GroupType, g.[Key], g.Name, g.Color, g.Icon16, g.Icon32, g.IsBillable from {TablePrefix}Group g " +
					"join (" +
					"  select g.CommonId, max(g.ReportId) ReportId" +
					$"  from {TablePrefix}Group g " +
					$"  join {TablePrefix}Timeline t on t.ReportId = g.ReportId " +
					$"  where t.OwnerId = @UserId and g.KeyHash in ({string.Join(", ", keyHashBatch.Select(h => '\'' + h + '\''))}) " +
					$"  and ReportGroupType = {reportGroupType}" +
					"  group by g.CommonId) t " +
					$"on t.ReportId = g.ReportId and t.CommonId = g.CommonId";
		}

		/// <summary>
		/// Each slice keeps Hour so the outer weekday and hour-of-day filters can apply to it. The
		/// result is a single total.
		/// </summary>
		public string GetTotalHoursSql(
			int[] reportIds,
			byte reportGroupType,
			Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
			DayOfWeek[] daysOfWeek,
			int[] hoursOfDay,
			DayStartShift dayStartShift)
		{
			var sb = new StringBuilder();
			sb.AppendLine("select sum(TotalSeconds) TotalSeconds from (");
			var first = true;

			foreach (var hourQuery in hourQueryByTable)
			{
				if (first)
				{
					first = false;
				}
				else
				{
					sb.AppendLine("union all");
				}

				sb.AppendLine(
					$"select ReportId, Hour, {hourQuery.Key.HourSign}TotalSeconds");
				sb.AppendLine(
					$"from {GetGroupTimeTableName(hourQuery.Key.TimeGrouping, reportGroupType)}");
				sb.AppendLine(HourConditionBuilder.GetHourConditions(hourQuery.Value, true));
			}

			sb.AppendLine(") t where ");
			sb.AppendLine(GetQueryFilters(daysOfWeek, hoursOfDay, reportIds, dayStartShift));
			return sb.ToString();
		}

		/// <summary>
		/// Unions every combination of report group type and hour-table entry, then ranks common
		/// ids by summed seconds. A null maxResultCount omits the limit.
		/// </summary>
		public string GetTopGroupsSql(
			int[] reportIds,
			byte[] reportGroupTypes,
			int? maxResultCount,
			Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
			DayOfWeek[] daysOfWeek,
			int[] hoursOfDay,
			DayStartShift dayStartShift,
			string filter)
		{
			var sb = new StringBuilder();
			sb.AppendLine("select t.CommonId, sum(TotalSeconds) TotalSeconds from (");
			var first = true;

			foreach (var reportGroupType in reportGroupTypes)
			{
				foreach (var hourQuery in hourQueryByTable)
				{
					if (first)
					{
						first = false;
					}
					else
					{
						sb.AppendLine("union all");
					}

					sb.AppendLine(
						$"select ReportId, Hour, CommonId, {hourQuery.Key.HourSign}TotalSeconds");
					sb.AppendLine(
						$"from {GetGroupTimeTableName(hourQuery.Key.TimeGrouping, reportGroupType)}");
					sb.AppendLine(HourConditionBuilder.GetHourConditions(hourQuery.Value, true));
				}
			}

			sb.AppendLine(") t ");

			// The CommonGroup join is added only when a name filter is given, because only that
			// filter needs the name.
			if (!string.IsNullOrEmpty(filter))
			{
				sb.AppendLine($"join {TablePrefix}CommonGroup cg on cg.CommonId=t.CommonId");
			}
			sb.AppendLine("where ");
			sb.AppendLine(GetQueryFilters(daysOfWeek, hoursOfDay, reportIds, dayStartShift));

			if (!string.IsNullOrEmpty(filter))
			{
				// Single quotes in the filter are doubled so the text stays inside the literal.
				sb.AppendLine($"and cg.Name like '%{filter.Replace("'", "''")}%'");
			}

			sb.AppendLine("group by t.CommonId");
			sb.AppendLine("order by TotalSeconds desc");

			if (maxResultCount != null)
			{
				sb.AppendLine($"limit {maxResultCount}");
			}

			return sb.ToString();
		}

		public string GetAdminTopGroupsSql(
			IReadOnlySet<byte> reportGroupTypes,
			bool filter,
			bool timelineOwner)
		{
			var sb = new StringBuilder();
			sb.AppendLine("select t.CommonId, cg.ReportGroupType, cg.Key, cg.Name, cg.Color, cg.Icon16 is not null HasIcon, t.TotalSeconds");
			sb.AppendLine("from (");
			// Here the flag starts false and is set after each slice, which puts "union all"
			// before every slice but the first.
			var first = false;

			foreach (var reportGroupType in reportGroupTypes)
			{
				if (first)
				{
					sb.AppendLine("union all");
				}

				sb.AppendLine("select gt.CommonId, sum(gt.TotalSeconds) TotalSeconds");
				sb.AppendLine(
					$"from {GetGroupTimeTableName(ActivityReportTimeGrouping.ByYear, reportGroupType)} gt");

				if (timelineOwner)
				{
					sb.AppendLine($"join {TablePrefix}Timeline ti on ti.ReportId = gt.ReportId");
					sb.AppendLine($"where ti.OwnerId = @TimelineOwnerId");
				}

				sb.AppendLine("group by gt.CommonId");
				first = true;
			}

			sb.AppendLine(") t");
			sb.AppendLine($"join {TablePrefix}CommonGroup cg on cg.CommonId = t.CommonId");

			if (filter)
			{
				sb.AppendLine($"where cg.Name like @Filter");
			}

			sb.AppendLine("order by t.TotalSeconds desc");

			return sb.ToString();
		}

		/// <summary>
		/// The ReportId condition is always present, so the result is never empty even when both
		/// optional filters are null.
		/// </summary>
		private string GetQueryFilters(
		DayOfWeek[] daysOfWeek,
		int[] hoursOfDay,
		int[] reportIds,
		DayStartShift dayStartShift)
		{
			var conditions = new[]
			{
					$"ReportId in ({string.Join(",", reportIds)})" ,
					 GetDayOfWeekSql(daysOfWeek, dayStartShift),
					 GetHourOfDaySql(hoursOfDay)
				};

			return string.Join(" and ", conditions.Where(c => c != null).Select(c => "(" + c + ")"));
		}

		public string GetGroupReportCommonGroupsSql(IEnumerable<int> commonIds)
		{
			return $"select CommonId, ReportGroupType, KeyHash, GroupType, [Key], Name, Color, Icon16, Icon32,IsBillable from {TablePrefix}CommonGroup " +
					$"where CommonId in ({string.Join(", ", commonIds)})";
		}

		public string GetGroupReportUserCommonGroupsSql(IEnumerable<int> commonIds)
		{
			return $"select g.CommonId, g.ReportGroupType, g.KeyHash, g.GroupType, g.[Key], g.Name, g.Color, g.Icon16, g.Icon32, g.IsBillable from {TablePrefix}Group g " +
					"join (" +
					"  select g.CommonId, max(g.ReportId) ReportId" +
					$"  from {TablePrefix}Group g " +
					$"  join {TablePrefix}Timeline t on t.ReportId = g.ReportId " +
					$"  where t.OwnerId = @UserId and g.CommonId in ({string.Join(", ", commonIds)}) " +
					"  group by g.CommonId) t " +
					$"on t.ReportId = g.ReportId and t.CommonId = g.CommonId";
		}

		private string GetGroupTimeTableName(ActivityReportTimeGrouping timeGrouping, byte reportGroupType)
		{
			return ActivityReportTables.GetGroupTimeTableName(TablePrefix, timeGrouping, reportGroupType);
		}

		/// <summary>
		/// entityName completes the table name; for example "Group" gives Ar_CommonGroup and
		/// "GroupList" gives Ar_CommonGroupList. Key hashes and the group type are written inline.
		/// </summary>
		public string GetCommonIdsSql(string entityName, byte groupType, IEnumerable<string> keyHashes)
		{
			var sb = new StringBuilder();
			sb.AppendLine("with KeyHashes(KeyHash) as ");
			sb.AppendLine($"(values {string.Join(',', keyHashes.Select(keyHash => $"('{keyHash}')"))})");
			sb.AppendLine($"select cg.CommonId, cg.KeyHash from {TablePrefix}Common{entityName} cg");
			sb.AppendLine("join KeyHashes kh on kh.KeyHash = cg.KeyHash");
			sb.AppendLine($"where cg.ReportGroupType = {groupType}");
			return sb.ToString();
		}

		/// <summary>
		/// Same slice union as GetTotalHoursSql, with an optional common id filter, returning one
		/// total per report.
		/// </summary>
		public string GetTotalSecondsByReportIdsSql(IEnumerable<int> reportIds, IEnumerable<int> commonIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, DayStartShift dayStartShift)
		{
			var sb = new StringBuilder();
			sb.AppendLine("select ReportId, sum(TotalSeconds) TotalSeconds");
			sb.AppendLine("from (");
			var first = true;

			foreach (var hourQuery in hourQueryByTable)
			{
				if (first)
				{
					first = false;
				}
				else
				{
					sb.AppendLine("union all");
				}

				sb.AppendLine(
					$"select ReportId, Hour, CommonId, {hourQuery.Key.HourSign}TotalSeconds");
				sb.AppendLine(
					$"from {GetGroupTimeTableName(hourQuery.Key.TimeGrouping, reportGroupType)}");
				sb.AppendLine(HourConditionBuilder.GetHourConditions(hourQuery.Value, true));
			}

			sb.AppendLine(") t where ");

			var conditions = new[]
			{
					$"ReportId in ({string.Join(",", reportIds)})",
					commonIds != null ? $"CommonId in ({string.Join(",", commonIds)})" : null,
					 GetDayOfWeekSql(daysOfWeek, dayStartShift),
					 GetHourOfDaySql(hoursOfDay)
				};

			sb.AppendLine(string.Join(" and ", conditions.Where(c => c != null).Select(c => "(" + c + ")")));
			sb.AppendLine("group by ReportId");
			return sb.ToString();
		}

		/// <summary>
		/// Like GetTotalSecondsByReportIdsSql, but grouped per report and hour, and without weekday
		/// or hour-of-day filters.
		/// </summary>
		public string GetTotalSecondsByReportHourSql(IEnumerable<int> reportIds, IEnumerable<int> commonIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable)
		{
			var sb = new StringBuilder();
			sb.AppendLine("select ReportId, Hour, sum(TotalSeconds) TotalSeconds");
			sb.AppendLine("from (");
			var first = true;

			foreach (var hourQuery in hourQueryByTable)
			{
				if (first)
				{
					first = false;
				}
				else
				{
					sb.AppendLine("union all");
				}

				sb.AppendLine(
					$"select ReportId, Hour, CommonId, {hourQuery.Key.HourSign}TotalSeconds");
				sb.AppendLine(
					$"from {GetGroupTimeTableName(hourQuery.Key.TimeGrouping, reportGroupType)}");
				sb.AppendLine(HourConditionBuilder.GetHourConditions(hourQuery.Value, true));
			}

			sb.AppendLine(") t where ");

			var conditions = new[]
			{
					$"ReportId in ({string.Join(",", reportIds)})",
					commonIds != null ? $"CommonId in ({string.Join(",", commonIds)})" : null
				};

			sb.AppendLine(string.Join(" and ", conditions.Where(c => c != null).Select(c => "(" + c + ")")));
			sb.AppendLine("group by ReportId, Hour");
			return sb.ToString();
		}

		/// <summary>
		/// Joins against values CTEs instead of using IN lists. Because the ids come from sets,
		/// each id appears once in the CTE, so the join cannot duplicate and double-count rows. A
		/// null commonIds leaves out both the CTE and its join.
		/// </summary>
		public string GetTotalSecondsByCommonGroupAndReportHourSql(
			IReadOnlySet<int> reportIds,
			IReadOnlySet<int> commonIds,
			byte reportGroupType,
			Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable)
		{
			var sb = new StringBuilder();
			sb.AppendLine("with report_ids(ReportId) as (");
			sb.AppendLine($"values {string.Join(',', reportIds.Select(id => $"({id})"))}) ");

			if (commonIds != null)
			{
				sb.AppendLine(", common_ids(CommonId) as (");
				sb.AppendLine($"values {string.Join(',', commonIds.Select(id => $"({id})"))}) ");
			}

			sb.AppendLine("select t.CommonId, t.ReportId, t.Hour, sum(t.TotalSeconds) TotalSeconds");
			sb.AppendLine("from (");
			var first = true;

			foreach (var hourQuery in hourQueryByTable)
			{
				if (first)
				{
					first = false;
				}
				else
				{
					sb.AppendLine("union all");
				}

				sb.AppendLine(
					$"select ReportId, Hour, CommonId, {hourQuery.Key.HourSign}TotalSeconds");
				sb.AppendLine(
					$"from {GetGroupTimeTableName(hourQuery.Key.TimeGrouping, reportGroupType)}");
				sb.AppendLine(HourConditionBuilder.GetHourConditions(hourQuery.Value, true));
			}

			sb.AppendLine(") t ");

			var conditions = new[]
			{
				"join report_ids r on t.ReportId = r.ReportId",
				commonIds != null ? "join common_ids c on t.CommonId = c.CommonId" : null
			};

			sb.AppendLine(string.Join(" ", conditions.Where(c => c != null)));
			sb.AppendLine("group by t.CommonId, t.ReportId, t.Hour");
			return sb.ToString();
		}

		/// <summary>
		/// Each slice computes Day with GetDateSql before the union, and keeps Hour so the outer
		/// hour-of-day filter can use it. firstDayOfWeek matters only for weekly grouping, and no
		/// weekday filter is applied here.
		/// </summary>
		public string GetTotalSecondsByReportDaySql(
			IEnumerable<int> reportIds,
			IEnumerable<int> commonIds,
			byte reportGroupType,
			Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
			ReportQueries.GroupByTime dateType,
			DayOfWeek firstDayOfWeek,
			int[] hoursOfDay,
			DayStartShift dayStartShift)
		{
			var sb = new StringBuilder();
			sb.AppendLine("select CommonId, Day, sum(TotalSeconds) TotalSeconds");
			sb.AppendLine("from (");
			var first = true;

			foreach (var hourQuery in hourQueryByTable)
			{
				if (first)
				{
					first = false;
				}
				else
				{
					sb.AppendLine("union all");
				}

				sb.AppendLine(
					$"select ReportId, CommonId, {GetDateSql("Hour", dateType, firstDayOfWeek, dayStartShift)} Day, {hourQuery.Key.HourSign}TotalSeconds, Hour");
				sb.AppendLine(
					$"from {GetGroupTimeTableName(hourQuery.Key.TimeGrouping, reportGroupType)}");
				sb.AppendLine(HourConditionBuilder.GetHourConditions(hourQuery.Value, true));
			}

			sb.AppendLine(") t where ");

			var conditions = new[]
			{
					$"ReportId in ({string.Join(",", reportIds)})",
					commonIds != null ? $"CommonId in ({string.Join(",", commonIds)})" : null,
					GetHourOfDaySql(hoursOfDay)
				};

			sb.AppendLine(string.Join(" and ", conditions.Where(c => c != null).Select(c => "(" + c + ")")));
			sb.AppendLine("group by CommonId, Day");
			return sb.ToString();
		}

		public string GetUsedReportIdsAsync() => $"select distinct ReportId from {ActivityReportTables.GetActivityTimeTableName(TablePrefix)}";

		/// <summary>
		/// Returns an empty string for rules without a DayOfWeek column, so the callers' column
		/// lists stay valid.
		/// </summary>
		private string GetDayOfWeekColumn(ActivityReportTimeTableRule timeTableRule, string columnPrefix = "")
		{
			if (!timeTableRule.ContainsDayOfWeekColumn)
			{
				return "";
			}

			return $", {columnPrefix}DayOfWeek";
		}

		private string GetDayOfWeekCondition(ActivityReportTimeTableRule timeTableRule, string columnPrefix1, string columnPrefix2 = "", string columnPostfix1 = "")
		{
			if (!timeTableRule.ContainsDayOfWeekColumn)
			{
				return "";
			}

			return $"and {columnPrefix1}DayOfWeek{columnPostfix1} = {columnPrefix2}DayOfWeek";
		}

		/// <summary>
		/// Literal variant used by UpdateGroupTimeQuery; a null weekday adds no condition.
		/// </summary>
		private string GetDayOfWeekCondition(int? dayOfWeek)
		{
			if (dayOfWeek != null)
			{
				return $"and DayOfWeek = {dayOfWeek}";
			}

			return "";
		}
	}
}
