/*
 * Builds MySQL/MariaDB SQL fragments as strings: quoted identifiers, estimated row counts, paging,
 * LIKE filters, parameter and select casts, routine calls, inserts and date bucketing. Parameter
 * names and column expressions arrive already formed and are pasted into the text unchanged, so
 * callers must pass placeholders or quoted identifiers. For column-aware methods, ColumnInfo
 * decides between a plain value, a text cast, or a WKT geometry conversion.
 */
using System.Collections.Generic;
using System.Linq;
using Mantenedores.Core.Providers;
using Mantenedores.Core.Query;
using Mantenedores.Core.Schema;

namespace Mantenedores.Providers.MySql;

/// <summary>Dialecto SQL para MySQL/MariaDB.
/// <list type="bullet">
/// <item><description>Comillas: backticks; el identificador se repite doblando el backtick.</description></item>
/// <item><description>Paginación: <c>LIMIT ... OFFSET</c>.</description></item>
/// <item><description>Geometría: WKT con <c>ST_GeomFromText</c>/<c>ST_AsText</c>; el SRID es parte del tipo de la columna y se pasa al cast de forma literal.</description></item>
/// </list></summary>
public sealed class MySqlDialect : ISqlDialect
{
    /// <summary>
    /// Doubling each backtick keeps a name inside one identifier, e.g. a`b becomes `a``b`.
    /// </summary>
    public string Quote(string identifier) => "`" + identifier.Replace("`", "``") + "`";

    /// <summary>
    /// Views are left out by the TABLE_TYPE filter, so for a view the query returns no rows.
    /// </summary>
    public string EstimatedRowCount(string schemaParam, string tableParam) =>
        $"SELECT TABLE_ROWS FROM information_schema.TABLES WHERE TABLE_SCHEMA = {schemaParam} AND TABLE_NAME = {tableParam} AND TABLE_TYPE = 'BASE TABLE'";

    /// <summary>
    /// The limit goes before the offset even though the offset is the first argument.
    /// </summary>
    public string Paging(string offsetParam, string limitParam) => $"LIMIT {limitParam} OFFSET {offsetParam}";

    /// <summary>
    /// When isText is false the column is cast to CHAR so numbers and dates can be matched with
    /// LIKE; the parameter must already use '!' to escape '%', '_' and '!'.
    /// </summary>
    public string Contains(string columnExpr, string param, bool isText = false)
    {
        // `!` escapa los comodines y el propio escape.
        var expr = isText ? columnExpr : $"CAST({columnExpr} AS CHAR)";
        return $"{expr} LIKE {param} ESCAPE '!'";
    }

    /// <summary>
    /// This ignores isText and always converts to utf8mb4 with an accent-insensitive collation,
    /// escaping wildcards with '!' as Contains does.
    /// </summary>
    public string ContainsIgnoringAccents(string columnExpr, string param, bool isText = false)
        => $"CONVERT({columnExpr} USING utf8mb4) COLLATE utf8mb4_unicode_ci LIKE {param} ESCAPE '!'";

    public string ParameterFor(ColumnInfo? column, string param)
    {
        // Large integers are sent as DECIMAL(65,30) so the value does not pass through a narrower
        // integer type.
        if (column is not null && column.Type == LogicalType.Integer && column.IsLargeNumber)
            return $"CAST({param} AS DECIMAL(65,30))";
        if (column?.Type == LogicalType.Spatial)
            return column.Srid is > 0 ? $"ST_GeomFromText({param}, {column.Srid}, 'axis-order=long-lat')" : $"ST_GeomFromText({param})";
        return param;
    }

    public string SelectExpression(ColumnInfo column, string columnExpr)
    {
        // IsLargeNumber is checked before the type, so any large-number column is read back as
        // text.
        if (column.IsLargeNumber) return $"CAST({columnExpr} AS CHAR)";
        if (column.Type == LogicalType.Spatial && column.Srid is > 0) return $"ST_AsText({columnExpr}, 'axis-order=long-lat')";
        return column.Type is LogicalType.Spatial ? $"ST_AsText({columnExpr})" : columnExpr;
    }

    /// <summary>
    /// Procedures use CALL; every other kind is selected as one column named `resultado`; argument
    /// SQL is joined in the given order.
    /// </summary>
    public string CallRoutine(string routine, RoutineKind kind, IReadOnlyList<(RoutineParameter Param, string ValueSql)> args)
    {
        var argsSql = string.Join(", ", args.Select(a => a.ValueSql));
        return kind != RoutineKind.Procedure
            ? $"SELECT {routine}({argsSql}) AS {Quote("resultado")}"
            : $"CALL {routine}({argsSql})";
    }

    /// <summary>
    /// Returns null for every input, so this dialect never builds a combined insert-and-return
    /// statement; LastInsertIdExpression exposes LAST_INSERT_ID() instead.
    /// </summary>
    public string? InsertReturningKeys(string table, IReadOnlyList<string> columns, IReadOnlyList<string> values, IReadOnlyList<ColumnInfo> keyColumns) => null;

    public string Insert(string table, IReadOnlyList<string> columns, IReadOnlyList<string> values) =>
        $"INSERT INTO {table} ({string.Join(", ", columns)}) VALUES ({string.Join(", ", values)})";

    public string LastInsertIdExpression => "LAST_INSERT_ID()";

    /// <summary>
    /// Each bucket maps to its first day: Month on day 17 subtracts 16 days; Quarter 3 adds 2
    /// quarters to day 1 of the year; Week subtracts WEEKDAY, which counts from 0 on Monday; any
    /// other bucket yields the first day of the year.
    /// </summary>
    public string DateTrunc(ColumnInfo column, string columnExpr, DateBucket bucket) => bucket switch
    {
        DateBucket.Day => $"DATE({columnExpr})",
        DateBucket.Week => $"DATE_SUB(DATE({columnExpr}), INTERVAL WEEKDAY({columnExpr}) DAY)",
        DateBucket.Month => $"DATE_SUB(DATE({columnExpr}), INTERVAL DAYOFMONTH({columnExpr}) - 1 DAY)",
        DateBucket.Quarter => $"DATE_ADD(MAKEDATE(YEAR({columnExpr}), 1), INTERVAL QUARTER({columnExpr}) - 1 QUARTER)",
        _ => $"MAKEDATE(YEAR({columnExpr}), 1)",
    };
}
