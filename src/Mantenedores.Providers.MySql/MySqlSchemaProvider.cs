/*
 * Reads table, column, key and routine metadata from information_schema on MySQL or MariaDB and
 * passes the raw rows to SchemaAssembler and RoutineAssembler. Every query shares one schema
 * filter: with no requested schemas it covers only the connection's current database, otherwise
 * only the listed ones. ReadAsync asks for the server version and then takes one of two paths. On
 * MySQL it collects spatial reference ids per column; on MariaDB it finds columns guarded by
 * json_valid checks and reports them as JSON. These per-column extras are matched to column rows
 * on lowercased schema, table and column names.
 */
using System.Data;
using Mantenedores.Core.Schema;
using Dapper;

namespace Mantenedores.Providers.MySql;

/// <summary>MariaDB/MySQL schema reader over the information_schema catalogue.</summary>
public sealed class MySqlSchemaProvider : Mantenedores.Core.Providers.ISchemaProvider
{
    private const string SchemaFilter = "(@all = 0 AND {0} = DATABASE() OR @all = 1 AND {0} IN @schemas)";
    private static string Filter(string column) => string.Format(SchemaFilter, column);

    /// <summary>
    /// Dapper maps each query's column aliases onto these properties by name, so renaming a
    /// property means changing the alias in the matching SQL too.
    /// </summary>
    private sealed class TableRow { public string SchemaName { get; set; } = ""; public string TableName { get; set; } = ""; public string Kind { get; set; } = ""; }
    private sealed class ColumnRow
    {
        public string SchemaName { get; set; } = ""; public string TableName { get; set; } = ""; public string ColumnName { get; set; } = ""; public long Ordinal { get; set; }
        public string DataType { get; set; } = ""; public string ColumnType { get; set; } = ""; public string IsNullable { get; set; } = "";
        public string? DefaultValue { get; set; } public string Extra { get; set; } = ""; public long? MaxLength { get; set; } public long? NumericPrecision { get; set; } public long? NumericScale { get; set; }
    }
    private sealed class KeyRow
    {
        public string ConstraintName { get; set; } = ""; public string ConstraintType { get; set; } = "";
        public string SchemaName { get; set; } = ""; public string TableName { get; set; } = ""; public string ColumnName { get; set; } = ""; public long Position { get; set; }
        public string? RefSchema { get; set; } public string? RefTable { get; set; } public string? RefColumn { get; set; }
    }
    private sealed class RoutineRow
    {
        public string RoutineId { get; set; } = ""; public string SchemaName { get; set; } = ""; public string RoutineName { get; set; } = ""; public string Kind { get; set; } = "";
        public string? ParamName { get; set; } public long Ordinal { get; set; } public string? DataType { get; set; } public string? ColumnType { get; set; }
        public long? MaxLength { get; set; } public string? Mode { get; set; }
    }

    /// <summary>Enumerates callable routines and their parameters.</summary>
    public async Task<IReadOnlyList<RoutineInfo>> ReadRoutinesAsync(System.Data.Common.DbConnection connection, IReadOnlyCollection<string>? includeSchemas, CancellationToken ct)
    {
        // @all is 1 only when at least one schema is given; the placeholder array ["-"] keeps the
        // @schemas IN list non-empty when it goes unused.
        var rows = await connection.QueryAsync<RoutineRow>(new CommandDefinition(RoutinesSql, new { all = (includeSchemas != null && includeSchemas.Count > 0) ? 1 : 0, schemas = includeSchemas?.ToArray() ?? ["-"] }, cancellationToken: ct));
        // Each row becomes one parameter, and a routine without parameters arrives as a single row
        // with a null name and ordinal 0. A missing DATA_TYPE maps to Unsupported, a length above
        // int.MaxValue becomes null, and OUT or INOUT mode marks the parameter as output.
        return RoutineAssembler.Assemble(rows.Select(r => new RawRoutineParameter(r.RoutineId, r.SchemaName, r.RoutineName, r.Kind == "PROCEDURE" ? RoutineKind.Procedure : RoutineKind.Function, r.ParamName, (int)r.Ordinal,
            r.ColumnType, r.DataType is { } dt ? MySqlTypeMapper.Map(dt, r.ColumnType ?? r.DataType, r.MaxLength is null or <= int.MaxValue ? (int?)r.MaxLength : null) : LogicalType.Unsupported,
            r.Mode is "OUT" or "INOUT")), includeSchemas);
    }

    /// <inheritdoc />
    public async Task<DatabaseSchema> ReadAsync(System.Data.Common.DbConnection connection, IReadOnlyCollection<string>? includeSchemas, CancellationToken ct)
    {
        // One parameter object is reused by every query below, so all result sets cover the same
        // schemas.
        var p = new { all = (includeSchemas != null && includeSchemas.Count > 0) ? 1 : 0, schemas = includeSchemas?.ToArray() ?? ["-"] };
        var tables = await connection.QueryAsync<TableRow>(new CommandDefinition(TablesSql, p, cancellationToken: ct));
        var cols = await connection.QueryAsync<ColumnRow>(new CommandDefinition(ColumnsSql, p, cancellationToken: ct));
        var keys = await connection.QueryAsync<KeyRow>(new CommandDefinition(KeysSql, p, cancellationToken: ct));
        var mariaJson = new HashSet<(string Schema, string Table, string Column)>();
        var srids = new Dictionary<(string Schema, string Table, string Column), int>();
        // The version string decides which extra query runs; a null version is treated as MySQL.
        var version = await connection.ExecuteScalarAsync<string>(new CommandDefinition("SELECT VERSION()", cancellationToken: ct));
        var isMariaDb = version != null && version.Contains("MariaDB", StringComparison.OrdinalIgnoreCase);
        if (!isMariaDb)
        {
            // Keys are lowercased so the later lookup from column rows matches regardless of the
            // case the catalogue reports.
            foreach (var r in await connection.QueryAsync<SridRow>(new CommandDefinition(SridSql, p, cancellationToken: ct)))
                srids[(r.SchemaName.ToLowerInvariant(), r.TableName.ToLowerInvariant(), r.ColumnName.ToLowerInvariant())] = (int)r.SrsId;
        }
        else
        {
            // MariaDB stores JSON columns as LONGTEXT guarded by a json_valid(`column`) check constraint.
            foreach (var c in await connection.QueryAsync<JsonCheckRow>(new CommandDefinition(MariaDbJsonSql, p, cancellationToken: ct)))
            {
                // The column name sits between the first and last backtick, and doubled backticks
                // inside it are unescaped, so json_valid(`a``b`) yields a`b. Clauses without a
                // backtick pair are skipped.
                var start = c.Clause.IndexOf('`');
                var end = c.Clause.LastIndexOf('`');
                if (start >= 0 && end > start)
                    mariaJson.Add((c.SchemaName.ToLowerInvariant(), c.TableName.ToLowerInvariant(), c.Clause[(start + 1)..end].Replace("``", "`").ToLowerInvariant()));
            }
        }

        // Each column row goes through ToColumn with its MariaDB JSON flag, and a with-expression
        // attaches its SRID when one was found; key rows go through ToKey.
        return SchemaAssembler.Assemble(
            tables.Select(t => new RawTable(t.SchemaName, t.TableName, t.Kind == "VIEW" ? TableKind.View : TableKind.Table)),
            cols.Select(c => { var key = (Schema: c.SchemaName.ToLowerInvariant(), Table: c.TableName.ToLowerInvariant(), Column: c.ColumnName.ToLowerInvariant()); var col = ToColumn(c, mariaJson.Contains(key)); return new RawColumn(c.SchemaName, c.TableName, srids.TryGetValue(key, out var srid) ? col with { Srid = srid } : col); }),
            keys.Select(ToKey),
            includeSchemas: includeSchemas);
    }

    private sealed class JsonCheckRow { public string SchemaName { get; set; } = ""; public string TableName { get; set; } = ""; public string Clause { get; set; } = ""; }
    private sealed class SridRow { public string SchemaName { get; set; } = ""; public string TableName { get; set; } = ""; public string ColumnName { get; set; } = ""; public long SrsId { get; set; } }

    /// <summary>
    /// Only a TABLE_TYPE of VIEW becomes a view; every other type, including BASE TABLE, is treated
    /// as a table.
    /// </summary>
    private static readonly string TablesSql = $"""
        SELECT TABLE_SCHEMA AS SchemaName, TABLE_NAME AS TableName, TABLE_TYPE AS Kind
        FROM information_schema.TABLES
        WHERE {Filter("TABLE_SCHEMA")}
        ORDER BY TABLE_SCHEMA, TABLE_NAME
        """;

    private static readonly string MariaDbJsonSql = $"""
        SELECT CONSTRAINT_SCHEMA AS SchemaName, TABLE_NAME AS TableName, CHECK_CLAUSE AS Clause
        FROM information_schema.CHECK_CONSTRAINTS
        WHERE CHECK_CLAUSE LIKE 'json_valid(%' AND {Filter("CONSTRAINT_SCHEMA")}
        """; // MariaDB reports json_valid(`col`) as CHECK_CLAUSE for JSON columns.

    /// <summary>
    /// The SIGNED casts make the numeric catalogue columns arrive as 64-bit integers that fit the
    /// long properties of ColumnRow.
    /// </summary>
    private static readonly string ColumnsSql = $"""
        SELECT TABLE_SCHEMA AS SchemaName, TABLE_NAME AS TableName, COLUMN_NAME AS ColumnName,
               CAST(ORDINAL_POSITION AS SIGNED) AS Ordinal, DATA_TYPE AS DataType, COLUMN_TYPE AS ColumnType,
               IS_NULLABLE AS IsNullable, COLUMN_DEFAULT AS DefaultValue, EXTRA AS Extra,
               CAST(CHARACTER_MAXIMUM_LENGTH AS SIGNED) AS MaxLength,
               CAST(NUMERIC_PRECISION AS SIGNED) AS NumericPrecision, CAST(NUMERIC_SCALE AS SIGNED) AS NumericScale
        FROM information_schema.COLUMNS
        WHERE {Filter("TABLE_SCHEMA")}
        ORDER BY TABLE_SCHEMA, TABLE_NAME, ORDINAL_POSITION
        """;

    /// <summary>
    /// KEY_COLUMN_USAGE carries no constraint type, so one is derived: the constraint named PRIMARY
    /// is the primary key, a row with a referenced table is a foreign key, and any other row is
    /// taken as unique. There is one row per key column, ordered by its position within the
    /// constraint.
    /// </summary>
    private static readonly string KeysSql = $"""
        SELECT k.CONSTRAINT_NAME AS ConstraintName,
               CASE WHEN k.CONSTRAINT_NAME = 'PRIMARY' THEN 'PRIMARY KEY'
                    WHEN k.REFERENCED_TABLE_NAME IS NOT NULL THEN 'FOREIGN KEY'
                    ELSE 'UNIQUE' END AS ConstraintType,
               k.TABLE_SCHEMA AS SchemaName, k.TABLE_NAME AS TableName, k.COLUMN_NAME AS ColumnName,
               CAST(k.ORDINAL_POSITION AS SIGNED) AS Position,
               k.REFERENCED_TABLE_SCHEMA AS RefSchema, k.REFERENCED_TABLE_NAME AS RefTable, k.REFERENCED_COLUMN_NAME AS RefColumn
        FROM information_schema.KEY_COLUMN_USAGE k
        WHERE {Filter("k.TABLE_SCHEMA")}
        ORDER BY k.TABLE_SCHEMA, k.TABLE_NAME, k.CONSTRAINT_NAME, k.ORDINAL_POSITION
        """;

    // SRS_ID is only read on MySQL.
    private static readonly string SridSql = $"""
        SELECT TABLE_SCHEMA AS SchemaName, TABLE_NAME AS TableName, COLUMN_NAME AS ColumnName, SRS_ID AS SrsId
        FROM information_schema.COLUMNS
        WHERE SRS_ID IS NOT NULL AND {Filter("TABLE_SCHEMA")}
        """;

    /// <summary>
    /// RoutineId combines type, schema and name, e.g. PROCEDURE:shop.add_item, so a function and a
    /// procedure sharing a name stay distinct. The join skips parameter position 0, COALESCE gives
    /// 0 when a routine has no parameters, and ORDER BY 2, 3, 6 sorts by schema, routine name and
    /// ordinal.
    /// </summary>
    private static readonly string RoutinesSql = $"""
        SELECT CONCAT(r.ROUTINE_TYPE, ':', r.ROUTINE_SCHEMA, '.', r.ROUTINE_NAME) AS RoutineId, r.ROUTINE_SCHEMA AS SchemaName,
               r.ROUTINE_NAME AS RoutineName, r.ROUTINE_TYPE AS Kind, p.PARAMETER_NAME AS ParamName,
               CAST(COALESCE(p.ORDINAL_POSITION, 0) AS SIGNED) AS Ordinal, p.DATA_TYPE AS DataType, p.DTD_IDENTIFIER AS ColumnType,
               p.CHARACTER_MAXIMUM_LENGTH AS MaxLength, p.PARAMETER_MODE AS Mode
        FROM information_schema.ROUTINES r
        LEFT JOIN information_schema.PARAMETERS p ON p.SPECIFIC_SCHEMA = r.ROUTINE_SCHEMA AND p.SPECIFIC_NAME = r.ROUTINE_NAME
             AND p.ROUTINE_TYPE = r.ROUTINE_TYPE AND p.ORDINAL_POSITION > 0
        WHERE {Filter("r.ROUTINE_SCHEMA")}
        ORDER BY 2, 3, 6
        """;

    private static Core.Schema.ColumnInfo ToColumn(ColumnRow c, bool isMariaDbJson)
    {
        // Lengths beyond int range, such as the 4294967295 reported for longtext, become null
        // rather than overflowing the cast.
        int? length = c.MaxLength is null or <= int.MaxValue ? (int?)c.MaxLength : null;
        // The MariaDB JSON flag overrides the mapper, which would otherwise see longtext and
        // return Text.
        var type = isMariaDbJson ? LogicalType.Json : MySqlTypeMapper.Map(c.DataType, c.ColumnType, length);
        var extra = c.Extra.ToLowerInvariant();
        var isNumeric = c.DataType is "decimal" or "numeric";
        // A default reported as the text NULL counts as no default; auto_increment columns are
        // added as having one below.
        var hasDefault = c.DefaultValue != null && !string.Equals(c.DefaultValue, "NULL", StringComparison.OrdinalIgnoreCase);
        // Precision and Scale are kept only for decimal and numeric, and IsLargeNumber is true
        // above 28 digits, so precision 30 gives true and 28 gives false. MaxLength is kept only
        // for String and Text, and JSON columns are marked not filterable.
        return new Core.Schema.ColumnInfo
        {
            Name = c.ColumnName,
            NativeType = MySqlTypeMapper.NativeType(c.DataType, c.ColumnType),
            Type = type,
            Ordinal = (int)c.Ordinal,
            IsNullable = c.IsNullable == "YES",
            IsIdentity = extra.Contains("auto_increment"),
            IsComputed = extra.Contains("virtual generated") || extra.Contains("stored generated") || extra.Contains("persistent generated"),
            HasDefault = hasDefault || extra.Contains("auto_increment"),
            HasTimeZone = c.DataType == "timestamp",
            MaxLength = type is LogicalType.String or LogicalType.Text ? length : null,
            Precision = isNumeric ? (c.NumericPrecision is { } p ? (int)p : null) : null,
            Scale = isNumeric ? (c.NumericScale is { } s ? (int)s : null) : null,
            EnumValues = type is LogicalType.Enum ? MySqlTypeMapper.EnumValues(c.ColumnType) : null,
            IsLargeNumber = isNumeric && c.NumericPrecision > 28,
            Filterable = type != LogicalType.Json,
        };
    }

    private static RawKeyColumn ToKey(KeyRow k)
    {
        // Any type other than PRIMARY KEY or UNIQUE, which from KeysSql can only be FOREIGN KEY,
        // maps to ForeignKey.
        KeyKind kind = k.ConstraintType switch { "PRIMARY KEY" => KeyKind.PrimaryKey, "UNIQUE" => KeyKind.Unique, _ => KeyKind.ForeignKey };
        return new RawKeyColumn(k.ConstraintName, kind, k.SchemaName, k.TableName, k.ColumnName, (int)k.Position, k.RefSchema, k.RefTable, k.RefColumn);
    }
}
