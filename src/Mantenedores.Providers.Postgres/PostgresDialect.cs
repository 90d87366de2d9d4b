using System;
using System.Collections.Generic;
using System.Linq;
using Mantenedores.Core.Providers;
using Mantenedores.Core.Query;
using Mantenedores.Core.Schema;

namespace Mantenedores.Providers.Postgres;

/// <summary>
/// SQL específico de Postgres. Los parámetros que no llevan metadatos de tipo reciben un CAST
/// explícito al tipo de la columna.
/// </summary>
public sealed class PostgresDialect : ISqlDialect
{
    // Lo que se quita al comparar "ignorando tildes": minúsculas y mayúsculas con acento. La ñ y la ç
    // se tratan como n y c.
    private const string Accented = "áàâäãåéèêëíìîïóòôöõúùûüñçÁÀÂÄÃÅÉÈÊËÍÌÎÏÓÒÔÖÕÚÙÛÜÑÇ";
    /// <summary>
    /// Plain must keep the same length and order as Accented, since translate() maps by position:
    /// the first letter of Accented becomes the first of Plain.
    /// </summary>
    private const string Plain = "aaaaaaeeeeiiiiooooouuuuncAAAAAAEEEEIIIIOOOOOUUUUNC";

    /// <summary>
    /// Embedded double quotes are doubled, so my"t becomes "my""t"; the name then keeps its exact
    /// case.
    /// </summary>
    public string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// reltuples is the planner's estimate, not an exact count; relkind 'r' limits it to ordinary
    /// tables, so any other relation yields no row.
    /// </summary>
    public string EstimatedRowCount(string schemaParam, string tableParam) =>
        "SELECT CAST(c.reltuples AS bigint) FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace " +
        $"WHERE n.nspname = {schemaParam} AND c.relname = {tableParam} AND c.relkind = 'r'";

    public string Paging(string offsetParam, string limitParam) => "LIMIT " + limitParam + " OFFSET " + offsetParam;

    // ILIKE es insensible a mayúsculas; el signo de exclamación es el escape del patrón.
    public string Contains(string columnExpr, string param, bool isText = false)
    {
        // Non-text columns are cast so numbers, dates and other types can be searched as text.
        var text = isText ? columnExpr : "CAST(" + columnExpr + " AS text)";
        return text + " ILIKE " + param + " ESCAPE '!'";
    }

    // translate() cambia las letras acentuadas por sus equivalentes sin acento, tanto en la columna
    // como en el patrón, y ambos se pasan a minúsculas antes de comparar.
    public string ContainsIgnoringAccents(string columnExpr, string param, bool isText = false)
    {
        var text = isText ? columnExpr : "CAST(" + columnExpr + " AS text)";
        // Column and pattern go through the same translate and lower, so "Ándes" matches "andes";
        // that is why plain LIKE is enough here.
        var normal = "lower(translate(" + text + ", '" + Accented + "', '" + Plain + "'))";
        var pattern = "lower(translate(" + param + ", '" + Accented + "', '" + Plain + "'))";
        // With ESCAPE '!', the caller must escape %, _ and ! in the pattern with a leading !.
        return normal + " LIKE " + pattern + " ESCAPE '!'";
    }

    public string ParameterFor(ColumnInfo column, string param)
    {
        // TextCast is checked first, so it wins over every logical type below; without a schema
        // the type is looked up in pg_catalog.
        if (column.TextCast)
        {
            // El esquema y el nombre del tipo se entrecomillan para que un tipo de otro esquema
            // resuelva igual que uno del suyo.
            return "CAST(" + param + " AS " + Quote(column.NativeTypeSchema ?? "pg_catalog") + "." + Quote(column.NativeType) + ")";
        }
        if (column.Type == LogicalType.Spatial)
        {
            // La geometría se mete como texto WKT y se convierte; la geografía además se convierte a
            // geography porque geometry y geography son tipos distintos.
            return column.NativeType == "geography"
                ? $"CAST(ST_GeomFromText({param}, {column.Srid ?? 4326}) AS geography)"
                : $"ST_GeomFromText({param}, {column.Srid ?? 0})";
        }
        if (column.Type is LogicalType.Decimal && column.IsLargeNumber)
        {
            // Los decimales muy grandes se meten como numeric para compararlos numéricamente y sin
            // pérdida de precisión.
            return "CAST(" + param + " AS numeric)";
        }
        if (column.Type == LogicalType.Json)
        {
            // Only a native type named exactly json keeps json; anything else is cast to jsonb.
            return "CAST(" + param + " AS " + (column.NativeType == "json" ? "json" : "jsonb") + ")";
        }
        if (column.Type == LogicalType.Enum)
        {
            // Tipo nativo: se referencia entrecomillado y con su esquema, así también vale uno no
            // incluido en la búsqueda del esquema de la base.
            return "CAST(" + param + " AS " + Quote(column.NativeTypeSchema ?? "public") + "." + Quote(column.NativeType) + ")";
        }
        if (column.Type == LogicalType.Array)
        {
            // Igual que el enumerado: el esquema va entrecomillado, así un array de un tipo de otro
            // esquema también resuelve.
            return "CAST(" + param + " AS " + Quote(column.ElementNativeTypeSchema ?? "pg_catalog") + "." + Quote(column.ElementNativeType ?? "text") + "[])";
        }
        return param;
    }

    public string SelectExpression(ColumnInfo column, string columnExpr)
    {
        // Checked before TextCast, so large numbers and enums always come back through a plain
        // text cast.
        if (column.IsLargeNumber || column.Type == LogicalType.Enum)
        {
            // Los decimales con muchos dígitos se piden como texto para verlos completos; los
            // enumerados también, porque el driver no representa un tipo nativo externo.
            return "CAST(" + columnExpr + " AS text)";
        }
        if (column.TextCast)
        {
            // Se muestra por su representación en texto; la cadena vacía se devuelve como nulo.
            return "NULLIF(format('%s', " + columnExpr + "), '')";
        }
        if (column.Type is LogicalType.Spatial)
        {
            // El texto WKT es la forma estable de mostrar geometría/geografía en la app y en CSV.
            return "ST_AsText(" + columnExpr + ")";
        }
        if (column.Type == LogicalType.Array)
        {
            // Los elementos se piden como texto.
            return "CAST(" + columnExpr + " AS text[])";
        }
        return columnExpr;
    }

    public string CallRoutine(string routine, RoutineKind kind, IReadOnlyList<(RoutineParameter Param, string ValueSql)> args)
    {
        // Arguments are named (name => value), so their order does not matter; NativeType goes
        // into the SQL unquoted and routine is used exactly as given.
        var argList = string.Join(", ", args.Select(a => Quote(a.Param.Name) + " => CAST(" + a.ValueSql + " AS " + a.Param.NativeType + ")"));
        // Procedures must use CALL; functions are read through SELECT * FROM so composite and set
        // results expand into columns.
        return kind == RoutineKind.Procedure ? "CALL " + routine + "(" + argList + ")" : "SELECT * FROM " + routine + "(" + argList + ")";
    }

    // Las claves generadas se devuelven en el propio INSERT con RETURNING.
    public string InsertReturningKeys(string table, IReadOnlyList<string> columns, IReadOnlyList<string> values,
        IReadOnlyList<ColumnInfo> keyColumns)
    {
        var keys = string.Join(", ", keyColumns.Select(k => Quote(k.Name)));
        // With no columns, "() VALUES ()" would not be valid, so DEFAULT VALUES is used; columns
        // and values must pair by position.
        return columns.Count == 0
            ? "INSERT INTO " + table + " DEFAULT VALUES RETURNING " + keys
            : "INSERT INTO " + table + " (" + string.Join(", ", columns) + ") VALUES (" + string.Join(", ", values) + ") RETURNING " + keys;
    }

    public string DateTrunc(ColumnInfo column, string columnExpr, DateBucket bucket)
    {
        // Any bucket not listed truncates by year.
        string unit = bucket switch
        {
            DateBucket.Day => "day",
            DateBucket.Week => "week",
            DateBucket.Month => "month",
            DateBucket.Quarter => "quarter",
            _ => "year",
        };
        // timestamptz values are moved to UTC before truncating, so the buckets do not depend on
        // the session TimeZone.
        var expr = column.HasTimeZone ? "(" + columnExpr + " AT TIME ZONE 'UTC')" : columnExpr;
        return "CAST(date_trunc('" + unit + "', " + expr + ") AS date)";
    }
}
