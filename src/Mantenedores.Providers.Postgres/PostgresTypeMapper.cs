using System.Globalization;
using System.Text.RegularExpressions;
using Mantenedores.Core.Schema;

namespace Mantenedores.Providers.Postgres;

/// <summary>
/// Traduce los tipos de PostgreSQL a tipos lógicos. Se apoya en el nombre del tipo, en el "tipo de tipo"
/// de pg_type y en su categoría.
/// </summary>
public static class PostgresTypeMapper
{
    /// <summary>
    /// The checks run in order: enum kind first, then text-cast types, then array category, and
    /// only then the type name.
    /// </summary>
    public static (LogicalType Type, bool HasTimeZone) Map(string typeName, string typeKind, string typeCategory)
    {
        if (typeKind == "e")
            return (LogicalType.Enum, false);

        // Los tipos que se leen con ::text se tratan como texto.
        if (IsTextCast(typeName, typeKind))
            return (LogicalType.Text, false);

        // Categoría 'A' = array (pg_type).
        if (typeCategory == "A")
            return (LogicalType.Array, false);

        // Any name not listed here, for example tsvector, is Unsupported.
        return typeName switch
        {
            "int2" or "int4" or "int8" => (LogicalType.Integer, false),
            "numeric" or "float4" or "float8" or "money" => (LogicalType.Decimal, false),
            "bool" => (LogicalType.Boolean, false),
            "char" or "name" or "varchar" or "bpchar" or "citext" => (LogicalType.String, false),
            "text" or "xml" => (LogicalType.Text, false),
            "date" => (LogicalType.Date, false),
            "timestamp" => (LogicalType.DateTime, false),
            "timestamptz" => (LogicalType.DateTime, true),
            "time" => (LogicalType.Time, false),
            "uuid" => (LogicalType.Uuid, false),
            "json" or "jsonb" => (LogicalType.Json, false),
            "bytea" => (LogicalType.Binary, false),
            // El SRID va aparte (Srid).
            "geography" or "geometry" => (LogicalType.Spatial, false),
            _ => (LogicalType.Unsupported, false),
        };
    }

    /// <summary>SRID del dato, del modificador de format_type. Sin modificador, <c>geography</c> es 4326 y <c>geometry</c> 0.</summary>
    public static int? Srid(string typeName, string? formatType)
    {
        if (typeName is not ("geometry" or "geography")) return null;
        // This captures the last number before the closing parenthesis, so "geometry(Point,4326)"
        // gives 4326.
        var m = Regex.Match(formatType ?? "", @",\s*(\d+)\s*\)");
        return m.Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : typeName == "geography" ? 4326 : 0;
    }

    /// <summary>
    /// Los tipos compuestos, de rango y multirango, y los tipos de red, geométricos, de bits y de intervalo
    /// se leen como texto (::text).
    /// </summary>
    public static bool IsTextCast(string typeName, string typeKind) =>
        typeKind is "c" or "r" or "m"
        || typeName is "timetz" or "interval" or "bit" or "varbit" or "box" or "line" or "lseg" or "path" or "polygon"
            or "circle" or "point" or "inet" or "cidr" or "macaddr" or "macaddr8" or "pg_lsn";

    /// <summary>Tipo del elemento de un array, reusando la traducción del escalar. Los que no se admiten como elemento (json, bytes, array, geography y los no soportados) se dejan fuera.</summary>
    public static LogicalType? MapElement(string? typeName, string? typeKind, string? typeCategory)
    {
        if (typeName is null) return null;
        // Null kind and category fall back to base kind "b" and no category.
        var type = Map(typeName, typeKind ?? "b", typeCategory ?? "").Type;
        // This depends on the declaration order of LogicalType: every member from Binary through
        // Unsupported is rejected, so reordering the enum changes what arrays can hold.
        return type is LogicalType.Json or (>= LogicalType.Binary and <= LogicalType.Unsupported) ? null : type;
    }
}
