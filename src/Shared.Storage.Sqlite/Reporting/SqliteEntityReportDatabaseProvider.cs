/*
 * Builds SQLite statement text for storing and reading report entities: timelines, folders,
 * groups, group lists and group list items, in tables whose names all begin with the prefix given
 * to the constructor. Each method only returns a string; the caller runs it and binds the named
 * parameters such as @ReportId, which scopes most statements to a single report. Filter lists come
 * in two forms. Parameter names are prefixed with @ and placed in an "in" list, while raw ints and
 * hashes are written straight into the text. Garbage statements for folders, groups, group lists
 * and their items come from a shared helper that is given the prefixed table and an id column. The
 * prefix is fixed at construction and shared by every method, and GroupTable is derived from the
 * same prefix.
 */
using System.Linq;
using System.Text;
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.Sql;
using Oblatix.ManicTime.Shared.Reporting.Sql;

namespace Shared.Storage.Sqlite.Reporting;

public class SqliteEntityReportDatabaseProvider : ISqlEntityReportDatabaseProvider
{
    /// <summary>
    /// Prepended to every table name, so each statement built here targets the tables of one
    /// prefix.
    /// </summary>
    private readonly string _tablePrefix;


    public SqliteEntityReportDatabaseProvider(string tablePrefix)
    {
        _tablePrefix = tablePrefix;
        // GroupTable is derived once, from the same prefix that the statement strings use.
        GroupTable = ActivityReportTables.GroupTable(tablePrefix);
    }

    public DbTable GroupTable { get; }

    /// <summary>
    /// This is the only statement here with no ReportId filter; it returns the timelines of every
    /// report.
    /// </summary>
    public string GetTimelinesSql()
    {
        // ReportId is selected as well, because rows from several reports come back together and
        // the caller needs it to tell them apart.
        return "select ReportId, TimelineKey, PublishKey, Name, SchemaName, SchemaVersion, BaseSchemaName, BaseSchemaVersion, OwnerId," +
               " EnvironmentId, Other from " + _tablePrefix + "Timeline";
    }

    public string GetTimelineSql()
    {
        return "select TimelineKey, PublishKey, Name, SchemaName, SchemaVersion, BaseSchemaName, BaseSchemaVersion, OwnerId, EnvironmentId," +
               " Other from " + _tablePrefix +
               "Timeline where ReportId = @ReportId";
    }

    public string CreateTimelineSql()
    {
        return
            "insert into " + _tablePrefix + "Timeline (ReportId, TimelineKey, PublishKey, Name, SchemaName, SchemaVersion, BaseSchemaName, BaseSchemaVersion, OwnerId, EnvironmentId, Other) " +
            "values (@ReportId, @TimelineKey, @PublishKey, @Name, @SchemaName, @SchemaVersion, @BaseSchemaName, @BaseSchemaVersion,  @OwnerId, @EnvironmentId, @Other)";
    }

    /// <summary>
    /// TimelineKey and PublishKey are not in the set list, so they keep their stored values. The
    /// row is matched by ReportId alone, so every timeline row of that report is rewritten.
    /// </summary>
    public string UpdateTimelineSql()
    {
        return
            "update " + _tablePrefix + "Timeline set Name = @Name, SchemaName = @SchemaName, SchemaVersion = @SchemaVersion, BaseSchemaName = @BaseSchemaName," +
            " BaseSchemaVersion = @BaseSchemaVersion, OwnerId = @OwnerId, EnvironmentId = @EnvironmentId,  Other = @Other where ReportId = @ReportId";
    }

    /// <summary>
    /// Deletes every timeline row of the report, keyed only by ReportId.
    /// </summary>
    public string CollectTimelineGarbageSql()
    {
        return "delete from " + _tablePrefix + "Timeline where ReportId = @ReportId";
    }

    public string GetFoldersSql(System.Collections.Generic.IEnumerable<string> folderIdParameters)
    {
        // Null leaves out the folder filter, so all folders of the report are returned. Otherwise
        // each name becomes a placeholder the caller must bind, e.g. ["f0","f1"] gives " and
        // FolderId in (@f0,@f1)".
        string inFolderIds = folderIdParameters == null
            ? string.Empty
            : " and FolderId in (" + string.Join(",", folderIdParameters.Select(p => "@" + p)) + ")";

        // Key is bracketed because it is a keyword in SQLite.
        return $"select FolderId, [Key], Name, Color, SourceId, CurrentChangeSequence,CurrentChangeRandomValue, Other from {_tablePrefix}Folder " +
               $"where ReportId = @ReportId{inFolderIds}";
    }

    public string CreateFolderSql()
    {
        return "insert into " + _tablePrefix +
               "Folder(ReportId, FolderId, [Key], Name, Color, SourceId, CurrentChangeSequence, CurrentChangeRandomValue, Other) values (@ReportId, @FolderId, @Key, @Name, @Color, @SourceId, @CurrentChangeSequence, @CurrentChangeRandomValue, @Other)";
    }

    public string UpdateFolderSql()
    {
        return "update " + _tablePrefix +
               "Folder set [Key] = @Key, Name = @Name, Color = @Color, SourceId = @SourceId, CurrentChangeSequence = @CurrentChangeSequence, CurrentChangeRandomValue = @CurrentChangeRandomValue, Other = @Other" +
               " where ReportId = @ReportId and FolderId = @FolderId";
    }

    public string DeleteFolderSql()
    {
        return "delete from " + _tablePrefix + "Folder where ReportId = @ReportId and FolderId = @FolderId";
    }

    public string CollectFolderGarbageSql()
    {
        return SqliteReportDatabaseProviderHelper.CollectTableGarbageSql(_tablePrefix + "Folder", "FolderId");
    }

    /// <summary>
    /// commonId is an int written straight into the SQL text, so no parameter is bound for it.
    /// </summary>
    public string GetGroupIdSql(int commonId)
    {
        // For example, commonId 5 gives "CommonId = 5", and the caller still binds @ReportId.
        return $"select GroupId from {_tablePrefix}Group where ReportId = @ReportId and CommonId = {commonId}";
    }

    /// <summary>
    /// A null filter list means no filter, and a non-null empty list gives an empty values clause.
    /// Filter columns are added to the inner select only so the joins can use them; the outer
    /// select returns just the requested columns.
    /// </summary>
    public string GetGroupsSql(
        System.Collections.Generic.IReadOnlyList<string> columns,
        System.Collections.Generic.IEnumerable<int> groupIds,
        System.Collections.Generic.IEnumerable<string> groupKeyHashes,
        System.Collections.Generic.IEnumerable<int> folderIds)
    {
        // cols grows only for the inner CTE. columns stays unchanged, so the outer select returns
        // exactly what was asked for.
        System.Collections.Generic.IEnumerable<string> cols = columns;

        // Skips the append when the caller already asked for the column, so it is never selected
        // twice.
        if (groupIds != null && !columns.Contains("GroupId"))
        {
            cols = cols.Append("GroupId");
        }

        if (groupKeyHashes != null && !columns.Contains("KeyHash"))
        {
            cols = cols.Append("KeyHash");
        }

        if (folderIds != null && !columns.Contains("FolderId"))
        {
            cols = cols.Append("FolderId");
        }

        // Each filter becomes a CTE of literal values joined to the groups, so long id lists need
        // no bound parameters.
        var sb = new StringBuilder();

        // The groups CTE keeps only this report's rows, so the later joins see nothing from other
        // reports.
        sb.AppendLine("with groups as (");
        sb.AppendLine($"select {SqliteSqlGenerator.GetColumns(cols)}");
        sb.AppendLine($"from {_tablePrefix}Group");
        sb.AppendLine("where ReportId = @ReportId");
        sb.AppendLine(")");

        if (groupIds != null)
        {
            // Each extra CTE starts with a comma, which chains it after the closing parenthesis of
            // groups.
            sb.AppendLine(", group_ids(GroupId) as (");
            // Ids are ints, so they are written as literals, e.g. [3,7] gives "values (3),(7)".
            sb.AppendLine($"values {string.Join(',', groupIds.Select(id => $"({id})"))}");
            sb.AppendLine(")");
        }

        if (groupKeyHashes != null)
        {
            sb.AppendLine(", key_hashes(KeyHash) as (");
            // Single quotes are doubled so a hash goes into SQL as a string literal, e.g. a'b
            // becomes 'a''b'.
            sb.AppendLine($"values {string.Join(',', groupKeyHashes.Select(h => $"('{h.Replace("'", "''")}')"))}");
            sb.AppendLine(")");
        }

        if (folderIds != null)
        {
            sb.AppendLine(", folder_ids(FolderId) as (");
            // Same literal form as the group ids, e.g. [2] gives "values (2)".
            sb.AppendLine($"values {string.Join(',', folderIds.Select(id => $"({id})"))}");
            sb.AppendLine(")");
        }

        // The original columns are qualified by g, the alias that the from clause below gives the
        // groups CTE.
        sb.AppendLine($"select {SqliteSqlGenerator.GetColumns(columns, "g")}");
        sb.AppendLine("from groups g");

        // Inner joins act as "in" filters; null entries drop out so only active filters are
        // joined.
        sb.AppendLine(string.Join(" ", new[]
        {
            groupIds != null ? "join group_ids gi on gi.GroupId = g.GroupId" : null,
            groupKeyHashes != null ? "join key_hashes kh on kh.KeyHash = g.KeyHash" : null,
            folderIds != null ? "join folder_ids fi on fi.FolderId = g.FolderId" : null
        }.Where(j => j != null)));

        // Worked case: columns [Name], groupIds [3] and the other filters null. The inner select
        // takes Name and GroupId, group_ids holds values (3), and the outer query is "select" Name
        // "from groups g join group_ids gi on gi.GroupId = g.GroupId".
        return sb.ToString();
    }

    public string GetUnreferencedGroupsSql()
    {
        // Keeps group rows of the report that no Activity row of the same report points at. A
        // group used only by activities of another report still counts as unreferenced here.
        return
            "select g.GroupId from " + _tablePrefix + "Group g where g.reportid = @ReportId and not exists ( select 1 from " + _tablePrefix + "Activity a where a.GroupId = g.GroupId and a.reportid = g.reportid);";
    }

    public string UpdateGroupSql()
    {
        // The row is matched by ReportId and GroupId; GroupId itself is not in the set list, so it
        // cannot change.
        return "update " + _tablePrefix +
               "Group set ReportGroupType = @ReportGroupType, KeyHash = @KeyHash, [Key] = @Key, Name = @Name, Color = @Color, SkipColor = @SkipColor," +
               " Icon16 = @Icon16, Icon32 = @Icon32, FolderId = @FolderId, GroupType = @GroupType,IsBillable = @IsBillable, CommonId = @CommonId, SourceId = @SourceId," +
               " CurrentChangeSequence = @CurrentChangeSequence,CurrentChangeRandomValue = @CurrentChangeRandomValue, Other = @Other where ReportId = @ReportId and GroupId = @GroupId";
    }

    public string DeleteGroupSql()
    {
        return "delete from " + _tablePrefix + "Group where ReportId = @ReportId and GroupId = @GroupId";
    }

    public string CollectGroupGarbageSql()
    {
        return SqliteReportDatabaseProviderHelper.CollectTableGarbageSql(_tablePrefix + "Group", "GroupId");
    }

    public string GetGroupListIdSql(int commonId)
    {
        // Like GetGroupIdSql, commonId is a literal in the text, and only @ReportId is bound.
        return 
            $"select GroupListId from {_tablePrefix}GroupList where ReportId = @ReportId and CommonId = {commonId}";
    }

    public string GetGroupListsSql(
        System.Collections.Generic.IEnumerable<string> groupListIdParameters,
        System.Collections.Generic.IEnumerable<string> keyHashParameters)
    {
        string inGroupListIds = groupListIdParameters == null
            ? string.Empty
            : " and GroupListId in (" + string.Join(",", groupListIdParameters.Select(p => "@" + p)) + ")";

        // Here key hashes arrive as parameter names to bind, unlike GetGroupsSql, which writes
        // hash values into the text.
        string inGroupListKeyHashValues = keyHashParameters == null
            ? string.Empty
            : " and KeyHash in (" + string.Join(",", keyHashParameters.Select(p => "@" + p)) + ")";

        // The two filters are combined with and; each list is left out when null.
        return "select GroupListId, ReportGroupType, KeyHash, [Key], Name, Color, IsBillable, CommonId, SourceId, CurrentChangeSequence,CurrentChangeRandomValue, Other from " +
               _tablePrefix +
               "GroupList where ReportId = @ReportId" + inGroupListIds + inGroupListKeyHashValues;
    }

    public string GetGroupListItemsSql(System.Collections.Generic.IEnumerable<string> groupListIdParameters)
    {
        string inGroupListIds = groupListIdParameters == null
            ? string.Empty
            : " and GroupListId in (" + string.Join(",", groupListIdParameters.Select(p => "@" + p)) + ")";

        return
            $"select GroupListId, GroupId, DisplayOrder from {_tablePrefix}GroupListItem " +
            $"where ReportId = @ReportId{inGroupListIds}";
    }

    /// <summary>
    /// Returns every item of any group list that contains one of the given groups.
    /// groupIdParameters must not be null.
    /// </summary>
    public string GetGroupListItemsForGroupListsContainingGroupIdsSql(System.Collections.Generic.IEnumerable<string> groupIdParameters)
    {
        // The subquery finds the lists holding any of the given groups, and the outer query
        // returns all items of those lists. For example, with groups 4 and 5 in list 9, asking for
        // group 4 returns both rows of list 9. @ReportId appears twice and takes the one bound
        // value.
        return
            "select GroupListId, GroupId, DisplayOrder from " + _tablePrefix +
            "GroupListItem where ReportId = @ReportId and GroupListId in (select GroupListId from " + _tablePrefix +
            "GroupListItem where ReportId = @ReportId and GroupId in (" +
            string.Join(",", groupIdParameters.Select(p => "@" + p)) + "))";
    }

    public string CreateGroupListSql()
    {
        return "insert into " + _tablePrefix +
               "GroupList(ReportId, GroupListId, ReportGroupType, KeyHash, [Key], Name, Color, IsBillable, CommonId, SourceId, CurrentChangeSequence,CurrentChangeRandomValue, Other)" +
               " values (@ReportId, @GroupListId, @ReportGroupType, @KeyHash, @Key, @Name, @Color, @IsBillable, @CommonId, @SourceId, @CurrentChangeSequence,@CurrentChangeRandomValue, @Other)";
    }

    public string UpdateGroupListSql()
    {
        // ReportGrouptype still matches the ReportGroupType column, since SQLite column names are
        // case-insensitive.
        return "update " + _tablePrefix +
               "GroupList set ReportGrouptype = @ReportGroupType, KeyHash = @KeyHash, [Key] = @Key, Name = @Name, Color = @Color, IsBillable = @IsBillable, CommonId = @CommonId," +
               " SourceId = @SourceId, CurrentChangeSequence = @CurrentChangeSequence, CurrentChangeRandomValue= @CurrentChangeRandomValue, Other = @Other where ReportId" +
               " = @ReportId and GroupListId = @GroupListId";
    }

    public string DeleteGroupListSql()
    {
        return "delete from " + _tablePrefix + "GroupList where ReportId = @ReportId and GroupListId = @GroupListId";
    }

    public string CreateGroupListItemSql()
    {
        // DisplayOrder is stored per item, but GetGroupListItemsSql has no order by, so callers
        // must sort by it themselves.
        return "insert into " + _tablePrefix +
               "GroupListItem(ReportId, GroupListId, GroupId, DisplayOrder) values (@ReportId, @GroupListId, @GroupId, @DisplayOrder)";
    }

    public string DeleteGroupListItemsSql()
    {
        // Removes all items of one list at once. No statement here deletes a single item.
        return "delete from " + _tablePrefix + "GroupListItem where ReportId = @ReportId and GroupListId = @GroupListId";
    }

    public string CollectGroupListGarbageSql()
    {
        return SqliteReportDatabaseProviderHelper.CollectTableGarbageSql(_tablePrefix + "GroupList", "GroupListId");
    }

    public string CollectGroupListItemGarbageSql()
    {
        // GroupListId is passed as the id column, because the item rows shown carry no id column
        // of their own.
        return SqliteReportDatabaseProviderHelper.CollectTableGarbageSql(_tablePrefix + "GroupListItem", "GroupListId");
    }

    /// <summary>
    /// The ids are written into the SQL as integer literals. MIN gives one operating system for
    /// each common id across all reports.
    /// </summary>
    public string GetCommonGroupsOperatingSystemSql(int[] commonGroupIds)
    {
        // Follows group to the timeline of its report, then to that timeline's environment, and
        // takes the lowest operatingsystem value per commonid. For example, [1,2] gives "commonid
        // IN (1,2)". Because these are inner joins, a common id whose reports have no matching
        // timeline or environment row is missing from the result.
        return
            "SELECT g.commonid, MIN(e.operatingsystem) FROM (SELECT commonid, reportid FROM " + _tablePrefix +
            "Group WHERE commonid IN (" + string.Join<int>(',', commonGroupIds) + ")) g JOIN " + _tablePrefix +
            "Timeline t ON t.reportid = g.reportid JOIN " + _tablePrefix +
            "Environment e ON e.environmentid = t.environmentid group by g.commonid";
    }
}
