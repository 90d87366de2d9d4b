/*
 * Reads SQL Server catalog metadata for user tables, views and stored procedures, and turns it
 * into the framework's schema and routine models. ReadAsync runs four catalog queries one after
 * another (tables, columns, unique keys, foreign keys), converts each row type to the core raw
 * records and hands them to SchemaAssembler together with the schema list. ReadRoutinesAsync runs
 * a single parameter query and passes the converted rows to RoutineAssembler. Native type names
 * are turned into logical types, and byte lengths into character lengths, by SqlServerTypeMapper.
 */
using System.Data;
using System.Data.Common;
using Dapper;
using Mantenedores.Core.Providers;
using Mantenedores.Core.Schema;

namespace Mantenedores.Providers.SqlServer;

/// <summary>Metadatos desde <c>sys.*</c>. Un SELECT por pasada, sin el N+1 de los SHOW.</summary>
public sealed class SqlServerSchemaProvider : ISchemaProvider
{
    /// <summary>
    /// Keeps only user tables ('U') and views ('V') and drops system-shipped objects and the
    /// diagram table. TablesSql and ColumnsSql share it, so every column row belongs to an object
    /// that also appears in the table list.
    /// </summary>
    private const string ObjectFilter = "o.type IN ('U', 'V') AND o.is_ms_shipped = 0 AND o.name <> 'sysdiagrams'";

    /// <summary>
    /// RTRIM is needed because sys.objects.type is char(2): without it a view would come back as "V
    /// " and fail the Kind == "V" test in ReadAsync.
    /// </summary>
    private const string TablesSql =
        $"SELECT s.name AS SchemaName, o.name AS TableName, RTRIM(o.type) AS Kind\nFROM sys.objects o\nJOIN sys.schemas s ON s.schema_id = o.schema_id\nWHERE {ObjectFilter}\nORDER BY s.name, o.name";

    /// <summary>
    /// For a user-defined type, TYPE_NAME(system_type_id) returns the underlying system type, so
    /// SqlServerTypeMapper only ever sees built-in names. max_length is in bytes and is -1 for MAX,
    /// and HasDefault is 1 whenever a default constraint is attached.
    /// </summary>
    private const string ColumnsSql =
        "SELECT s.name AS SchemaName, o.name AS TableName, c.name AS ColumnName, c.column_id AS Ordinal,\n" +
        "       CASE WHEN t.is_user_defined = 0 THEN t.name ELSE TYPE_NAME(c.system_type_id) END AS TypeName,\n" +
        "       CAST(c.max_length AS int) AS MaxLengthBytes,\n" +
        "       CAST(c.precision AS int) AS NumericPrecision,\n       CAST(c.scale AS int) AS NumericScale,\n" +
        "       c.is_nullable AS IsNullable,\n       c.is_identity AS IsIdentity,\n" +
        "       c.is_computed AS IsComputed,\n" +
        "       CAST(CASE WHEN c.default_object_id <> 0 THEN 1 ELSE 0 END AS bit) AS HasDefault\nFROM sys.columns c\nJOIN sys.objects o ON o.object_id = c.object_id\nJOIN sys.schemas s ON s.schema_id = o.schema_id\nJOIN sys.types t ON t.user_type_id = c.user_type_id\n" +
        $"WHERE {ObjectFilter}\nORDER BY s.name, o.name, c.column_id";

    // Primarias y únicas, más los índices únicos sin filtro que no son restricción.
    private const string UniqueKeysSql =
        "SELECT kc.name AS ConstraintName, kc.type AS ConstraintType,\n       s.name AS SchemaName, t.name AS TableName, c.name AS ColumnName, CAST(ic.key_ordinal AS int) AS Position\nFROM sys.key_constraints kc\nJOIN sys.tables t ON t.object_id = kc.parent_object_id\nJOIN sys.schemas s ON s.schema_id = t.schema_id\nJOIN sys.index_columns ic ON ic.object_id = kc.parent_object_id AND ic.index_id = kc.unique_index_id\nJOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id\nWHERE ic.key_ordinal > 0 AND t.is_ms_shipped = 0\n" +
        "UNION ALL\n-- Índices únicos que no son restricción: también impiden duplicados. Sin filtro, porque uno filtrado\n-- solo vale para parte de las filas.\nSELECT i.name, 'UQ', s.name, t.name, c.name, CAST(ic.key_ordinal AS int)\nFROM sys.indexes i\nJOIN sys.tables t ON t.object_id = i.object_id\nJOIN sys.schemas s ON s.schema_id = t.schema_id\nJOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id\nJOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id\nWHERE i.is_unique = 1 AND i.is_primary_key = 0 AND i.is_unique_constraint = 0 AND i.has_filter = 0\n  AND ic.key_ordinal > 0 AND t.is_ms_shipped = 0\n" +
        "ORDER BY 3, 4, 1, 6";

    /// <summary>
    /// Produces one row per column pair, and Position gives the pair's order inside the constraint.
    /// The literal 'F' falls through to the ForeignKey branch in ToKey.
    /// </summary>
    private const string ForeignKeysSql =
        "SELECT fk.name AS ConstraintName, 'F' AS ConstraintType,\n" +
        "       s.name AS SchemaName, t.name AS TableName, c.name AS ColumnName, fkc.constraint_column_id AS Position,\n" +
        "       rs.name AS RefSchema, rt.name AS RefTable, rc.name AS RefColumn\n" +
        "FROM sys.foreign_keys fk\nJOIN sys.foreign_key_columns fkc ON fkc.constraint_object_id = fk.object_id\n" +
        "JOIN sys.tables t ON t.object_id = fk.parent_object_id\nJOIN sys.schemas s ON s.schema_id = t.schema_id\nJOIN sys.columns c ON c.object_id = fkc.parent_object_id AND c.column_id = fkc.parent_column_id\n" +
        "JOIN sys.tables rt ON rt.object_id = fk.referenced_object_id\nJOIN sys.schemas rs ON rs.schema_id = rt.schema_id\nJOIN sys.columns rc ON rc.object_id = fkc.referenced_object_id AND rc.column_id = fkc.referenced_column_id\nWHERE t.is_ms_shipped = 0\nORDER BY s.name, t.name, fk.name, fkc.constraint_column_id";

    /// <summary>
    /// The parameter_id &gt; 0 test sits in the LEFT JOIN rather than in WHERE, so a procedure with
    /// no parameters still yields one row, with a null name and type, Ordinal 0 and IsOutput 0. The
    /// object id is cast to text so it can serve as the string RoutineId.
    /// </summary>
    private const string RoutinesSql =
        "SELECT CAST(o.object_id AS varchar(20)) AS RoutineId, s.name AS SchemaName, o.name AS RoutineName,\n" +
        "       p.name AS ParamName, ISNULL(p.parameter_id, 0) AS Ordinal, TYPE_NAME(p.user_type_id) AS TypeName,\n" +
        "       CAST(p.max_length AS int) AS MaxLength, CAST(ISNULL(p.is_output, 0) AS bit) AS IsOutput\n" +
        "FROM sys.procedures o\nJOIN sys.schemas s ON s.schema_id = o.schema_id\n" +
        "LEFT JOIN sys.parameters p ON p.object_id = o.object_id AND p.parameter_id > 0\n" +
        "WHERE o.is_ms_shipped = 0\nORDER BY s.name, o.name, p.parameter_id";

    /// <summary>
    /// Reads procedures in every schema; includeSchemas is applied only through RoutineAssembler.
    /// </summary>
    public async Task<IReadOnlyList<RoutineInfo>> ReadRoutinesAsync(DbConnection connection, IReadOnlyCollection<string> includeSchemas, CancellationToken ct)
    {
        var rows = await connection.QueryAsync<RoutineRow>(new CommandDefinition(RoutinesSql, cancellationToken: ct));
        // Parameter names lose the leading @. A parameterless row has a null TypeName and skips
        // Map, whose ToLowerInvariant would throw on null. The length goes through CharLength, as
        // for columns, so MAX (-1) reaches Map as null.
        var parameters = rows.Select(r => new RawRoutineParameter(
            r.RoutineId, r.SchemaName, r.RoutineName, RoutineKind.Procedure,
            r.ParamName?.TrimStart('@'), r.Ordinal,
            r.TypeName, r.TypeName is null ? LogicalType.Unsupported : SqlServerTypeMapper.Map(r.TypeName, r.MaxLength is { } bytes ? SqlServerTypeMapper.CharLength(r.TypeName, bytes) : null).LogicalType,
            r.IsOutput));
        // Parameter rows arrive ordered by schema, procedure and parameter_id, and Assemble
        // receives them in that order.
        return RoutineAssembler.Assemble(parameters, includeSchemas);
    }

    public async Task<DatabaseSchema> ReadAsync(DbConnection connection, IReadOnlyCollection<string> includeSchemas, CancellationToken ct)
    {
        // The queries are awaited in sequence, so only one command runs on the connection at a
        // time.
        var tables = await connection.QueryAsync<TableRow>(new CommandDefinition(TablesSql, cancellationToken: ct));
        var columns = await connection.QueryAsync<ColumnRow>(new CommandDefinition(ColumnsSql, cancellationToken: ct));
        var uniques = await connection.QueryAsync<KeyRow>(new CommandDefinition(UniqueKeysSql, cancellationToken: ct));
        var fks = await connection.QueryAsync<KeyRow>(new CommandDefinition(ForeignKeysSql, cancellationToken: ct));

        // Unique and foreign-key rows are merged into one key stream. Unique rows have no Ref*
        // columns, so Dapper leaves those properties null.
        return SchemaAssembler.Assemble(
            tables.Select(t => new RawTable(t.SchemaName, t.TableName, t.Kind == "V" ? TableKind.View : TableKind.Table)),
            columns.Select(c => new RawColumn(c.SchemaName, c.TableName, ToColumn(c))),
            uniques.Concat(fks).Select(ToKey),
            includeSchemas);
    }

    private static ColumnInfo ToColumn(ColumnRow c)
    {
        // Example: nvarchar(50) stores max_length 100, CharLength returns 50 and Map picks String.
        // nvarchar(max) stores -1, which becomes null, and Map picks Text.
        var maxLength = SqlServerTypeMapper.CharLength(c.TypeName, c.MaxLengthBytes);
        var (type, hasTz) = SqlServerTypeMapper.Map(c.TypeName, maxLength);
        bool isRowVersion = c.TypeName is "timestamp" or "rowversion";
        bool isNumeric = c.TypeName is "decimal" or "numeric";
        // binary and varbinary are included, so their MaxLength is the byte count, which
        // CharLength leaves unchanged.
        bool isChar = c.TypeName is "char" or "varchar" or "nchar" or "nvarchar" or "binary" or "varbinary";
        // SQL Server cannot sort or compare these large-object types, so they are marked below as
        // neither sortable nor filterable.
        bool isLob = c.TypeName is "text" or "ntext" or "image" or "xml";

        // sys.columns also fills precision and scale for types such as int, which is why Precision
        // and Scale are kept only for decimal and numeric. HasDefault also covers identity and
        // rowversion columns, whose values the server supplies.
        return new ColumnInfo
        {
            Name = c.ColumnName,
            NativeType = c.TypeName,
            Type = type,
            HasTimeZone = hasTz,
            Ordinal = c.Ordinal,
            IsNullable = c.IsNullable,
            IsIdentity = c.IsIdentity,
            IsComputed = c.IsComputed,
            IsRowVersion = isRowVersion,
            HasDefault = c.HasDefault || c.IsIdentity || isRowVersion,
            MaxLength = isChar ? maxLength : null,
            Precision = isNumeric ? c.NumericPrecision : null,
            Scale = isNumeric ? c.NumericScale : null,
            IsLargeNumber = isNumeric && c.NumericPrecision > 28,
            Sortable = !isLob,
            Filterable = !isLob,
        };
    }

    /// <summary>
    /// Trim removes any padding on the type code. Every code other than PK or UQ, which here is
    /// only the foreign-key 'F', maps to ForeignKey.
    /// </summary>
    private static RawKeyColumn ToKey(KeyRow k) => new(
        k.ConstraintName,
        k.ConstraintType.Trim() switch { "PK" => KeyKind.PrimaryKey, "UQ" => KeyKind.Unique, _ => KeyKind.ForeignKey },
        k.SchemaName, k.TableName, k.ColumnName, k.Position, k.RefSchema, k.RefTable, k.RefColumn);

    // Dapper materializa a estas clases por nombre de columna (alias).
#pragma warning disable CS8618, IDE0051
    private sealed class TableRow { public string SchemaName { get; set; } = ""; public string TableName { get; set; } = ""; public string Kind { get; set; } = ""; }
    /// <summary>
    /// MaxLengthBytes holds the raw catalog value, including -1 for MAX, and ToColumn converts it
    /// with CharLength.
    /// </summary>
    private sealed class ColumnRow
    {
        public string SchemaName { get; set; } = "";
        public string TableName { get; set; } = "";
        public string ColumnName { get; set; } = "";
        public string TypeName { get; set; } = "";
        public int Ordinal { get; set; }
        public int MaxLengthBytes { get; set; }
        public int NumericPrecision { get; set; }
        public int NumericScale { get; set; }
        public bool IsNullable { get; set; }
        public bool IsIdentity { get; set; }
        public bool IsComputed { get; set; }
        public bool HasDefault { get; set; }
    }
    /// <summary>
    /// Shared by both key queries, which is why the Ref* properties are nullable.
    /// </summary>
    private sealed class KeyRow
    {
        public string ConstraintName { get; set; } = "";
        public string ConstraintType { get; set; } = "";
        public string SchemaName { get; set; } = "";
        public string TableName { get; set; } = "";
        public string ColumnName { get; set; } = "";
        public int Position { get; set; }
        public string? RefSchema { get; set; }
        public string? RefTable { get; set; }
        public string? RefColumn { get; set; }
    }
    /// <summary>
    /// ParamName, TypeName and MaxLength are nullable because the LEFT JOIN leaves them NULL for
    /// procedures that have no parameters.
    /// </summary>
    private sealed class RoutineRow
    {
        public string RoutineId { get; set; } = "";
        public string SchemaName { get; set; } = "";
        public string RoutineName { get; set; } = "";
        public string? ParamName { get; set; }
        public int Ordinal { get; set; }
        public string? TypeName { get; set; }
        public int? MaxLength { get; set; }
        public bool IsOutput { get; set; }
    }
#pragma warning restore CS8618, IDE0051
}
