using System.Collections.Generic;
using System.Linq;

namespace Shared.Storage.Sqlite;

public static class SqliteSqlGenerator
{
    /// <summary>
    /// The column list with each name bracketed, so keywords such as Key can be columns, e.g.
    /// "[GroupId], [Key]".
    /// </summary>
    public static string GetColumns(IEnumerable<string> columns)
    {
        return string.Join(", ", columns.Select(c => $"[{c}]"));
    }

    /// <summary>
    /// The same list with each column taken from the alias, e.g. "g.[GroupId], g.[Key]".
    /// </summary>
    public static string GetColumns(IEnumerable<string> columns, string alias)
    {
        return string.Join(", ", columns.Select(c => $"{alias}.[{c}]"));
    }
}
