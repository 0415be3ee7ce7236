/*
 * Small ADO.NET helpers: Command builds a parameterized command, and Execute, Rows and Insert run
 * one, Insert first generating an SQLite "insert or replace" statement from a table's columns.
 */
using System;
using System.Data.Common;
using System.Linq;
using Oblatix.ManicTime.Shared.Databases;

namespace ReportDatabase;

/// <summary>
/// Runs SQL with named parameters on an open connection, as the host does.
/// </summary>
public static class Sql
{
    public static DbCommand Command(this DbConnection connection, string sql, params DbQueryParameter[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var p in parameters)
        {
            var parameter = command.CreateParameter();
            // The @ is added here, so callers pass bare names such as ReportId to match @ReportId
            // in the SQL.
            parameter.ParameterName = "@" + p.Name;
            // ADO.NET sends DBNull.Value, not a null reference, as SQL NULL.
            parameter.Value = p.Value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }
        return command;
    }

    public static int Execute(this DbConnection connection, string sql, params DbQueryParameter[] parameters)
    {
        using var command = connection.Command(sql, parameters);
        // Returns the number of rows the statement changed.
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Every row, its values joined by " | ".
    /// </summary>
    public static string[] Rows(this DbConnection connection, string sql, params DbQueryParameter[] parameters)
    {
        using var reader = connection.Command(sql, parameters).ExecuteReader();
        var rows = new System.Collections.Generic.List<string>();
        while (reader.Read())
            rows.Add(string.Join(" | ", Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? "null" : Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture))));
        return rows.ToArray();
    }

    /// <summary>
    /// Inserts a row through the table's columns, replacing one with the same key.
    /// </summary>
    public static void Insert(this DbConnection connection, DbTable table, params object[] values)
    {
        // Values are matched to table.Columns by position, so they must come in the table's column
        // order, and each column name serves as both the bracketed column and the parameter name.
        // SQLite's insert or replace deletes a row clashing on a unique key before inserting.
        connection.Execute($"insert or replace into {table.Name} ({string.Join(", ", table.Columns.Select(c => $"[{c}]"))}) " +
                           $"values ({string.Join(", ", table.Columns.Select(c => "@" + c))})",
            table.Columns.Zip(values, (c, v) => new DbQueryParameter(c, v)).ToArray());
    }
}
