/*
 * Reads a PostgreSQL database's structure from pg_catalog with Dapper and turns the result rows
 * into the core schema model. ReadAsync runs the table, column, key and enum queries one after
 * another on the caller's connection. It groups enum labels by schema and type, maps each row
 * through PostgresTypeMapper, ToColumn and ToKey, and hands everything to SchemaAssembler.
 * ReadRoutinesAsync does the same for functions and procedures, with one row per parameter, and
 * passes the result to RoutineAssembler. The queries read every schema that passes SchemaFilter,
 * and includeSchemas is only forwarded to the assemblers.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Mantenedores.Core.Providers;
using Mantenedores.Core.Schema;

namespace Mantenedores.Providers.Postgres;

/// <summary>Lector del esquema de PostgreSQL (pg_catalog).</summary>
public sealed class PostgresSchemaProvider : ISchemaProvider
{
    // Excluye el esquema interno y los TOAST/temporales de sesión.
    private const string SchemaFilter = """
        n.nspname NOT IN ('pg_catalog', 'information_schema')
        AND n.nspname NOT LIKE 'pg\_toast%' AND n.nspname NOT LIKE 'pg\_temp%'
        """;

    // Las particiones (relispartition) no son filas de gestión; sus particiones padre sí (relkind 'p').
    // Las vistas materializadas (relkind 'm') cuentan como vistas.
    private const string TablesSql = $"""
        SELECT n.nspname AS SchemaName, c.relname AS TableName, c.relkind::text AS Kind
        FROM pg_class c
        JOIN pg_namespace n ON n.oid = c.relnamespace
        WHERE c.relkind IN ('r', 'p', 'v', 'm') AND NOT c.relispartition AND {SchemaFilter}
        ORDER BY 1, 2
        """;

    // Las columnas de tipos-dominio toman el tipo, su esquema y su categoría del tipo base del dominio.
    // El elemento de un array se toma del tipo base cuando la columna es un dominio sobre un array.
    private const string ColumnsSql = $$"""
        SELECT n.nspname AS SchemaName, c.relname AS TableName, a.attname AS ColumnName, a.attnum::int AS Ordinal,
               COALESCE(bt.typname, t.typname) AS TypeName,
               CASE WHEN bt.oid IS NULL THEN t.typtype ELSE bt.typtype END::text AS TypeKind,
               CASE WHEN bt.oid IS NULL THEN t.typcategory ELSE bt.typcategory END::text AS TypeCategory,
               CASE WHEN bt.oid IS NULL THEN tn.nspname ELSE btn.nspname END AS TypeSchema,
               NOT a.attnotnull AS IsNullable,
               a.attidentity <> '' AS IsIdentity,
               a.attgenerated <> '' AS IsGenerated,
               pg_get_expr(d.adbin, d.adrelid) AS DefaultExpr,
               CASE WHEN COALESCE(bt.typname, t.typname) IN ('varchar', 'bpchar') AND a.atttypmod > 0
                    THEN a.atttypmod - 4 END AS MaxLength,
               CASE WHEN COALESCE(bt.typname, t.typname) = 'numeric' AND a.atttypmod > 0
                    THEN ((a.atttypmod - 4) >> 16) & 65535 END AS NumericPrecision,
               CASE WHEN COALESCE(bt.typname, t.typname) = 'numeric' AND a.atttypmod > 0
                    THEN (a.atttypmod - 4) & 65535 END AS NumericScale,
               format_type(a.atttypid, a.atttypmod) AS FormatType,
               et.typname AS ElementTypeName, et.typtype::text AS ElementTypeKind,
               et.typcategory::text AS ElementTypeCategory, etn.nspname AS ElementTypeSchema
        FROM pg_attribute a
        JOIN pg_class c ON c.oid = a.attrelid
        JOIN pg_namespace n ON n.oid = c.relnamespace
        JOIN pg_type t ON t.oid = a.atttypid
        JOIN pg_namespace tn ON tn.oid = t.typnamespace
        LEFT JOIN pg_type bt ON t.typtype = 'd' AND bt.oid = t.typbasetype
        LEFT JOIN pg_namespace btn ON btn.oid = bt.typnamespace
        LEFT JOIN pg_attrdef d ON d.adrelid = a.attrelid AND d.adnum = a.attnum
        LEFT JOIN pg_type et ON et.oid = COALESCE(bt.typelem, t.typelem)
              AND COALESCE(bt.typcategory, t.typcategory) = 'A'
        LEFT JOIN pg_namespace etn ON etn.oid = et.typnamespace
        WHERE a.attnum > 0 AND NOT a.attisdropped
          AND c.relkind IN ('r', 'p', 'v', 'm') AND NOT c.relispartition AND {{SchemaFilter}}
        ORDER BY 1, 2, 4
        """;

    // Multi-esquema: la referenciada puede estar en otro esquema.
    private const string KeysSql = $$"""
        SELECT con.conname AS ConstraintName, con.contype::text AS ConstraintType,
               n.nspname AS SchemaName, c.relname AS TableName, a.attname AS ColumnName, k.ord::int AS Position,
               rn.nspname AS RefSchema, rc.relname AS RefTable, ra.attname AS RefColumn
        FROM pg_constraint con
        JOIN pg_class c ON c.oid = con.conrelid
        JOIN pg_namespace n ON n.oid = c.relnamespace
        CROSS JOIN LATERAL unnest(con.conkey) WITH ORDINALITY AS k(attnum, ord)
        JOIN pg_attribute a ON a.attrelid = con.conrelid AND a.attnum = k.attnum
        LEFT JOIN pg_class rc ON rc.oid = con.confrelid
        LEFT JOIN pg_namespace rn ON rn.oid = rc.relnamespace
        LEFT JOIN pg_attribute ra ON ra.attrelid = con.confrelid AND ra.attnum = con.confkey[k.ord]
        WHERE con.contype IN ('p', 'u', 'f') AND {{SchemaFilter}}
        UNION ALL
        -- Índices únicos que no son restricción. Sin predicado ni expresiones: esos no valen para la columna entera.
        SELECT ic.relname, 'u', n.nspname, c.relname, a.attname, k.ord::int, NULL, NULL, NULL
        FROM pg_index i
        JOIN pg_class ic ON ic.oid = i.indexrelid
        JOIN pg_class c ON c.oid = i.indrelid
        JOIN pg_namespace n ON n.oid = c.relnamespace
        CROSS JOIN LATERAL unnest(i.indkey::int2[]) WITH ORDINALITY AS k(attnum, ord)
        JOIN pg_attribute a ON a.attrelid = i.indrelid AND a.attnum = k.attnum
        WHERE i.indisunique AND NOT i.indisprimary AND i.indpred IS NULL AND i.indexprs IS NULL
          AND NOT EXISTS (SELECT 1 FROM pg_constraint pc WHERE pc.conindid = i.indexrelid)
          AND {{SchemaFilter}}
        ORDER BY 3, 4, 1, 6
        """;

    // Los valores del enum en su orden declarado.
    private const string EnumsSql = $"""
        SELECT n.nspname AS SchemaName, t.typname AS TypeName, e.enumlabel AS Label
        FROM pg_enum e
        JOIN pg_type t ON t.oid = e.enumtypid
        JOIN pg_namespace n ON n.oid = t.typnamespace
        ORDER BY t.oid, e.enumsortorder
        """;

    // Funciones y procedimientos almacenados: los de extensiones (pg_depend 'e', p. ej. PostGIS) y los de trigger quedan fuera.
    // prokind: f = function, p = procedure, a = aggregate (fuera), w = window (fuera).
    private const string RoutinesSql = $$"""
        SELECT p.oid::text AS RoutineId, n.nspname AS SchemaName, p.proname AS RoutineName, p.prokind::text AS Kind,
               CASE WHEN a.typ IS NULL THEN NULL ELSE COALESCE(a.name, '') END AS ParamName, COALESCE(a.ord, 0)::int AS Ordinal,
               t.typname AS TypeName, t.typtype::text AS TypeKind, t.typcategory::text AS TypeCategory,
               format_type(a.typ, NULL) AS TypeFormat,
               CASE WHEN p.prokind = 'p' THEN COALESCE(a.mode, 'i') <> 'i' ELSE COALESCE(a.mode, 'i') IN ('o', 't') END AS IsOutput
        FROM pg_proc p
        JOIN pg_namespace n ON n.oid = p.pronamespace
        LEFT JOIN LATERAL unnest(COALESCE(p.proallargtypes, p.proargtypes::oid[]), p.proargnames, p.proargmodes)
             WITH ORDINALITY AS a(typ, name, mode, ord) ON true
        LEFT JOIN pg_type t ON t.oid = a.typ
        WHERE p.prokind IN ('f', 'p') AND {{SchemaFilter}}
          AND p.prorettype NOT IN ('trigger'::regtype, 'event_trigger'::regtype)
          AND NOT EXISTS (SELECT 1 FROM pg_depend d WHERE d.classid = 'pg_proc'::regclass AND d.objid = p.oid AND d.deptype = 'e')
        ORDER BY 2, 3, 6
        """;

    public async Task<IReadOnlyList<RoutineInfo>> ReadRoutinesAsync(
        DbConnection connection, IReadOnlyCollection<string> includeSchemas, CancellationToken ct)
    {
        // RoutinesSql yields one row per parameter, sorted by schema, name and ordinal. Because of
        // the LEFT JOIN LATERAL, a routine with no arguments still yields one row, with null
        // ParamName and TypeName and Ordinal 0.
        var rows = await connection.QueryAsync<RoutineRow>(new CommandDefinition(RoutinesSql, cancellationToken: ct));
        // The query only returns prokind 'f' or 'p', so anything other than "p" is a Function.
        // Parameterless rows have a null TypeName and become Unsupported. For a procedure, any
        // mode other than 'i' counts as output. For a function, only 'o' and 't' do, so an INOUT
        // function argument ('b') is not output.
        var raw = rows.Select(r => new RawRoutineParameter(
            r.RoutineId, r.SchemaName, r.RoutineName, r.Kind == "p" ? RoutineKind.Procedure : RoutineKind.Function,
            r.ParamName, r.Ordinal, r.TypeFormat,
            r.TypeName is null ? LogicalType.Unsupported : PostgresTypeMapper.Map(r.TypeName, r.TypeKind ?? "b", r.TypeCategory ?? "").Type,
            r.IsOutput));
        // includeSchemas is applied here and not in the SQL.
        return RoutineAssembler.Assemble(raw, includeSchemas);
    }

    public async Task<DatabaseSchema> ReadAsync(DbConnection connection, IReadOnlyCollection<string> includeSchemas, CancellationToken ct)
    {
        // Each query is awaited before the next one starts on the same connection.
        var tables = await connection.QueryAsync<TableRow>(new CommandDefinition(TablesSql, cancellationToken: ct));
        var columns = await connection.QueryAsync<ColumnRow>(new CommandDefinition(ColumnsSql, cancellationToken: ct));
        var keys = await connection.QueryAsync<KeyRow>(new CommandDefinition(KeysSql, cancellationToken: ct));
        var enumRows = await connection.QueryAsync<EnumRow>(new CommandDefinition(EnumsSql, cancellationToken: ct));
        // GroupBy keeps the query order inside each group, so labels stay in enumsortorder. A type
        // public.estado with labels 'a' and 'b' becomes ("public","estado") → ["a","b"]. Grouping
        // makes the keys unique, so ToDictionary cannot hit a duplicate.
        var enums = enumRows.GroupBy(e => (e.SchemaName, e.TypeName))
            .ToDictionary(g => g.Key, g => (IReadOnlyList<string>)g.Select(e => e.Label).ToList());

        // 'v' and 'm' (materialized views) become View; 'r' and partitioned parents 'p' become
        // Table.
        var raw = tables.Select(t => new RawTable(
            t.SchemaName, t.TableName, t.Kind is "v" or "m" ? TableKind.View : TableKind.Table));
        return SchemaAssembler.Assemble(raw,
            columns.Select(c => new RawColumn(c.SchemaName, c.TableName, ToColumn(c, enums))),
            keys.Select(ToKey),
            includeSchemas);
    }

    /// <summary>
    /// Builds one column from a ColumnRow; enums supplies the labels when the column maps to Enum.
    /// </summary>
    private static ColumnInfo ToColumn(ColumnRow c, IReadOnlyDictionary<(string, string), IReadOnlyList<string>> enums)
    {
        // The time-zone flag is true only for timestamptz.
        var (type, tz) = PostgresTypeMapper.Map(c.TypeName, c.TypeKind, c.TypeCategory);
        // ColumnsSql fills the Element* fields only for category 'A'. For a domain over an array
        // they come from the base type.
        var elementType = type == LogicalType.Array
            ? PostgresTypeMapper.MapElement(c.ElementTypeName, c.ElementTypeKind, c.ElementTypeCategory)
            : null;
        // MapElement returns null for json, for types from Binary through Unsupported, or for a
        // missing name. For example, jsonb[] maps first to Array and then becomes Unsupported
        // here.
        if (type == LogicalType.Array && elementType is null)
            type = LogicalType.Unsupported; // array de algo que no admitimos editar
        // Catches serial columns, which have an empty attidentity. A default of
        // nextval('t_id_seq'::regclass) makes IsIdentity true.
        var isIdentity = c.IsIdentity
            || (c.DefaultExpr?.StartsWith("nextval(", System.StringComparison.OrdinalIgnoreCase) ?? false); // serial
        // TypeName, TypeKind and TypeSchema already describe the base type for domains. A domain
        // over an enum therefore maps to Enum and finds its labels under the base type's schema
        // and name.
        return new ColumnInfo
        {
            Name = c.ColumnName,
            NativeType = c.TypeName,
            NativeTypeSchema = c.TypeSchema,
            Type = type,
            HasTimeZone = tz,
            Ordinal = c.Ordinal,
            IsNullable = c.IsNullable,
            IsIdentity = isIdentity,
            IsComputed = c.IsGenerated,
            HasDefault = c.DefaultExpr is not null || c.IsIdentity,
            MaxLength = c.MaxLength,
            Precision = c.NumericPrecision,
            Scale = c.NumericScale,
            EnumValues = type == LogicalType.Enum ? enums.GetValueOrDefault((c.TypeSchema, c.TypeName)) : null,
            IsLargeNumber = c.TypeName == "numeric" && c.NumericPrecision is null or > 28,
            Sortable = c.TypeName is not ("json" or "xml"), // Postgres no tiene '=' ni '<' para json/xml
            Filterable = c.TypeName is not ("json" or "xml"),
            ElementType = elementType,
            TextCast = type == LogicalType.Text && PostgresTypeMapper.IsTextCast(c.TypeName, c.TypeKind),
            Srid = PostgresTypeMapper.Srid(c.TypeName, c.FormatType),
            ElementNativeType = type == LogicalType.Array ? c.ElementTypeName : null,
            ElementNativeTypeSchema = type == LogicalType.Array ? c.ElementTypeSchema : null,
        };
    }

    /// <summary>
    /// The SQL only returns 'p', 'u' and 'f', so the default arm covers only foreign keys. Unique
    /// indexes that are not constraints arrive as 'u', named after the index, with null Ref fields.
    /// </summary>
    private static RawKeyColumn ToKey(KeyRow k) => new(k.ConstraintName, k.ConstraintType switch
    {
        "p" => KeyKind.PrimaryKey,
        "u" => KeyKind.Unique,
        _ => KeyKind.ForeignKey,
    }, k.SchemaName, k.TableName, k.ColumnName, k.Position, k.RefSchema, k.RefTable, k.RefColumn);

    // ---- filas de las consultas -------------------------------------------------
    private sealed class RoutineRow
    {
        /// <summary>
        /// The pg_proc oid as text; it tells overloads with the same schema and name apart.
        /// </summary>
        public string RoutineId { get; init; } = "";
        public string SchemaName { get; init; } = "";
        public string RoutineName { get; init; } = "";
        /// <summary>
        /// Defaults to function when the column is absent.
        /// </summary>
        public string Kind { get; init; } = "f";
        /// <summary>
        /// Null only on the single row of a parameterless routine; an unnamed parameter comes back
        /// as an empty string.
        /// </summary>
        public string? ParamName { get; init; }
        /// <summary>
        /// 1-based position from WITH ORDINALITY over all argument types, including output ones; 0
        /// for a parameterless routine.
        /// </summary>
        public int Ordinal { get; init; }
        public string? TypeName { get; init; } // null = rutina sin parámetros
        public string? TypeKind { get; init; }
        public string? TypeCategory { get; init; }
        /// <summary>
        /// format_type with a null modifier, so the declared name comes without a length or
        /// precision.
        /// </summary>
        public string? TypeFormat { get; init; }
        /// <summary>
        /// Computed in SQL with the different procedure and function rules described in
        /// ReadRoutinesAsync.
        /// </summary>
        public bool IsOutput { get; init; }
    }

    private sealed class TableRow
    {
        public string SchemaName { get; init; } = "";
        public string TableName { get; init; } = "";
        /// <summary>
        /// relkind as text: 'r', 'p', 'v' or 'm'.
        /// </summary>
        public string Kind { get; init; } = "";
    }

    private sealed class ColumnRow
    {
        public string SchemaName { get; init; } = "";
        public string TableName { get; init; } = "";
        public string ColumnName { get; init; } = "";
        /// <summary>
        /// attnum, starting at 1. Dropped columns are filtered out, so the numbers can have gaps.
        /// </summary>
        public int Ordinal { get; init; }
        /// <summary>
        /// The domain's base type name when the column is a domain, else the column's own type.
        /// </summary>
        public string TypeName { get; init; } = "";
        public string TypeKind { get; init; } = "";
        public string TypeCategory { get; init; } = "";
        /// <summary>
        /// Schema of the type in TypeName, used as the enum lookup key.
        /// </summary>
        public string TypeSchema { get; init; } = "";
        public bool IsNullable { get; init; }
        public bool IsIdentity { get; init; }
        public bool IsGenerated { get; init; }
        /// <summary>
        /// pg_get_expr text of the column default; null when the column has none.
        /// </summary>
        public string? DefaultExpr { get; init; }
        /// <summary>
        /// atttypmod minus 4 for varchar and bpchar. varchar(50) has typmod 54, giving 50; with no
        /// limit the typmod is not positive and this is null.
        /// </summary>
        public int? MaxLength { get; init; }
        /// <summary>
        /// For numeric, the high 16 bits of atttypmod-4. numeric(10,2) stores 655366, and 655362
        /// &gt;&gt; 16 gives 10. Null for unconstrained numeric, which IsLargeNumber then treats as
        /// large.
        /// </summary>
        public int? NumericPrecision { get; init; }
        /// <summary>
        /// The low 16 bits of the same value: 655362 &amp; 65535 gives 2.
        /// </summary>
        public int? NumericScale { get; init; }
        /// <summary>
        /// Full format_type text, such as geometry(Point,4326), from which Srid reads the number
        /// after the last comma.
        /// </summary>
        public string? FormatType { get; init; }
        /// <summary>
        /// The array element type, filled only for array columns, and used both for MapElement and
        /// for ElementNativeType.
        /// </summary>
        public string? ElementTypeName { get; init; }
        public string? ElementTypeKind { get; init; }
        public string? ElementTypeCategory { get; init; }
        public string? ElementTypeSchema { get; init; }
    }

    private sealed class KeyRow
    {
        public string ConstraintName { get; init; } = "";
        public string ConstraintType { get; init; } = "";
        public string SchemaName { get; init; } = "";
        public string TableName { get; init; } = "";
        public string ColumnName { get; init; } = "";
        /// <summary>
        /// 1-based position in the key. For a foreign key, RefColumn is the referenced column at
        /// the same position in confkey.
        /// </summary>
        public int Position { get; init; }
        /// <summary>
        /// Set only for foreign keys; null for primary keys, unique constraints and unique indexes.
        /// </summary>
        public string? RefSchema { get; init; }
        public string? RefTable { get; init; }
        public string? RefColumn { get; init; }
    }

    private sealed class EnumRow
    {
        public string SchemaName { get; init; } = "";
        /// <summary>
        /// Matched against ColumnRow.TypeName together with SchemaName when building EnumValues.
        /// </summary>
        public string TypeName { get; init; } = "";
        /// <summary>
        /// One label per row, in the type's declared order.
        /// </summary>
        public string Label { get; init; } = "";
    }
}
