/*
 * Builds the SQL Server text fragments that the shared query layer asks for through ISqlDialect:
 * quoted identifiers, paging, text search, counts, row locks, routine calls, inserts that return
 * keys, and date bucketing. Each method returns a string and executes nothing. Parameter
 * placeholders come in from the caller already named and are placed into the SQL as given. The
 * only name checked here is a routine parameter's, against a regex, before it is written into an
 * EXEC.
 */
using Mantenedores.Core.Query;
using Mantenedores.Core.Schema;
using Mantenedores.Core.Providers;
using System.Collections.Generic;

namespace Mantenedores.Providers.SqlServer;

public sealed partial class SqlServerDialect : ISqlDialect
{
    /// <summary>
    /// Doubling each closing bracket keeps it inside the name, so a]b becomes [a]]b].
    /// </summary>
    public string Quote(string identifier) => "[" + identifier.Replace("]", "]]") + "]";

    /// <summary>
    /// Only heap and clustered index partitions are summed, so rows in nonclustered indexes are not
    /// counted again.
    /// </summary>
    public string EstimatedRowCount(string schemaParam, string tableParam) =>
        "SELECT SUM(p.rows) FROM sys.partitions p JOIN sys.tables t ON t.object_id = p.object_id " +
        $"JOIN sys.schemas s ON s.schema_id = t.schema_id WHERE s.name = {schemaParam} AND t.name = {tableParam} AND p.index_id IN (0, 1)";

    /// <summary>
    /// The inner TOP stops the scan at the limit, so with a limit of 1000 on 5000 rows this returns
    /// 1000.
    /// </summary>
    public string CappedCount(string fromWhere, string limitParam) => $"SELECT COUNT(*) FROM (SELECT TOP ({limitParam}) 1 AS x FROM {fromWhere}) c";

    /// <summary>
    /// SQL Server accepts OFFSET/FETCH only after an ORDER BY, so the caller must place this after
    /// one.
    /// </summary>
    public string Paging(string offsetParam, string limitParam) => $"OFFSET {offsetParam} ROWS FETCH NEXT {limitParam} ROWS ONLY";

    /// <summary>
    /// Non-text columns are cast to nvarchar(max) so LIKE can run on them, and the caller's pattern
    /// must escape %, _ and [ with '!'.
    /// </summary>
    public string Contains(string columnExpr, string param, bool isText = false) =>
        $"{(isText ? columnExpr : "CAST(" + columnExpr + " AS nvarchar(max))")} LIKE {param} ESCAPE '!'";

    /// <summary>
    /// The collation makes the match ignore both case and accents.
    /// </summary>
    public string ContainsIgnoringAccents(string columnExpr, string param, bool isText = false) =>
        $"{(isText ? columnExpr : "CAST(" + columnExpr + " AS nvarchar(max))")} COLLATE Latin1_General_CI_AI LIKE {param} ESCAPE '!'";

    public string SelectExpression(ColumnInfo column, string columnExpr)
    {
        // Large numbers are sent back as text.
        if (column.IsLargeNumber)
        {
            return "CAST(" + columnExpr + " AS varchar(50))";
        }

        // hierarchyid values are turned into their path string with ToString().
        if (column.Type == LogicalType.ReadOnlyText && column.NativeType.Equals("hierarchyid", System.StringComparison.OrdinalIgnoreCase))
        {
            return columnExpr + ".ToString()";
        }
        else if (column.Type is LogicalType.Spatial)
        {
            // Spatial values come back as well-known text.
            return columnExpr + ".STAsText()";
        }
        else
        {
            return columnExpr;
        }
    }

    /// <summary>
    /// DATALENGTH counts bytes rather than characters.
    /// </summary>
    public string ByteLength(string columnExpr) => "DATALENGTH(" + columnExpr + ")";

    public string CallRoutine(string routine, RoutineKind kind, IReadOnlyList<(RoutineParameter Param, string ValueSql)> args)
    {
        // Each name is checked before it goes into the SQL, and an empty list gives plain "EXEC
        // routine" once TrimEnd removes the trailing space.
        string argList = string.Join(", ", System.Linq.Enumerable.Select(args, a => "@" + ParameterName(a.Param.Name) + " = " + a.ValueSql));
        return ("EXEC " + routine + " " + argList).TrimEnd();
    }

    private static string ParameterName(string name)
    {
        if (!ParameterNamePattern().IsMatch(name))
        {
            // The error message stays in Spanish, like the others in this code.
            throw new System.InvalidOperationException("Nombre de parámetro inesperado: " + name);
        }
        return name;
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"^[\p{L}_#$][\p{L}\p{N}_#$@]*$")]
    private static partial System.Text.RegularExpressions.Regex ParameterNamePattern();

    /// <summary>
    /// Run inside a transaction, these hints hold an update lock on the matched row until that
    /// transaction ends.
    /// </summary>
    public string LockRow(string table, string alias, string where) => $"SELECT 1 FROM {table} {alias} WITH (UPDLOCK, ROWLOCK, HOLDLOCK) WHERE {where}";

    public string ParameterFor(ColumnInfo column, string param) =>
        column.Type switch
        {
            LogicalType.Binary => "CAST(" + param + " AS varbinary(max))",
            LogicalType.Spatial when !column.NativeType.Equals("geography", System.StringComparison.OrdinalIgnoreCase) => "geometry::STGeomFromText(CAST(" + param + " AS nvarchar(max)), 0)",
            LogicalType.Spatial => "geography::STGeomFromText(CAST(" + param + " AS nvarchar(max)), 4326)",
            _ => param,
        };

    /// <summary>
    /// OUTPUT INTO fills a table variable with the keys the insert generates, and the last SELECT
    /// returns them as a result set.
    /// </summary>
    public string InsertReturningKeys(string table, IReadOnlyList<string> columns, IReadOnlyList<string> values, IReadOnlyList<ColumnInfo> keyColumns)
    {
        string declare = string.Join(", ", System.Linq.Enumerable.Select(keyColumns, k => Quote(k.Name) + " " + DeclareType(k)));
        string outputList = string.Join(", ", System.Linq.Enumerable.Select(keyColumns, k => "INSERTED." + Quote(k.Name)));
        // With no columns the statement becomes INSERT ... DEFAULT VALUES.
        string insert = columns.Count == 0
            ? "OUTPUT " + outputList + " INTO @__keys DEFAULT VALUES"
            : $"({string.Join(", ", columns)}) OUTPUT {outputList} INTO @__keys VALUES ({string.Join(", ", values)})";
        return $"DECLARE @__keys TABLE ({declare}); INSERT INTO {table} {insert}; SELECT * FROM @__keys;";
    }

    public static string DeclareType(ColumnInfo c)
    {
        string name = c.NativeType.ToLowerInvariant();
        return name switch
        {
            "varchar" or "char" or "nvarchar" or "nchar" or "varbinary" or "binary" => name + "(" + (c.MaxLength?.ToString() ?? "max") + ")",
            "decimal" or "numeric" => $"{name}({c.Precision ?? 18},{c.Scale ?? 0})",
            "timestamp" or "rowversion" => "binary(8)",
            _ => name,
        };
    }

    public string DateTrunc(ColumnInfo column, string columnExpr, DateBucket bucket)
    {
        // Offset-aware values are moved to +00:00 first, so buckets follow UTC dates.
        string expr = column.HasTimeZone ? "SWITCHOFFSET(" + columnExpr + ", '+00:00')" : columnExpr;
        switch (bucket)
        {
            case DateBucket.Day:
                return "CAST(" + expr + " AS date)";
            case DateBucket.Week:
                // Whole days since 1900-01-01 are cut down to a multiple of 7 and added back, so
                // day 10 gives 1900-01-08.
                return "DATEADD(day, DATEDIFF(day, CAST('19000101' AS date), CAST(" + expr + " AS date)) / 7 * 7, CAST('19000101' AS date))";
            case DateBucket.Month:
                return $"DATEFROMPARTS(YEAR({expr}), MONTH({expr}), 1)";
            case DateBucket.Quarter:
                // Month 5 is in quarter 2, and (2-1)*3+1 gives April 1.
                return $"DATEFROMPARTS(YEAR({expr}), (DATEPART(quarter, {expr}) - 1) * 3 + 1, 1)";
            default:
                return "DATEFROMPARTS(YEAR(" + expr + "), 1, 1)";
        }
    }
}
