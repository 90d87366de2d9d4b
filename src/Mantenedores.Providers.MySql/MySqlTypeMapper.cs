/*
 * Translates MySQL and MariaDB catalogue type strings into logical types, normalised native type
 * names and enum member lists, all as pure functions of the given strings.
 */
using System.Text.RegularExpressions;
using Mantenedores.Core.Schema;

namespace Mantenedores.Providers.MySql;

/// <summary>MySQL/MariaDB type handling. Stateless and thread-safe.</summary>
public static partial class MySqlTypeMapper
{
    public static LogicalType Map(string dataType, string columnType, int? charLength)
    {
        var t = dataType.ToLowerInvariant();
        var lowerColumnType = columnType.ToLowerInvariant();
        var isUnsigned = lowerColumnType.Contains("unsigned");
        // Arms are tried in order, so the guarded cases must come before the general ones.
        // tinyint(1) and bit(1) become Boolean, bigint unsigned becomes Decimal because its range
        // exceeds a signed 64-bit integer, and char of length 36 becomes Uuid.
        return t switch
        {
            "tinyint" when lowerColumnType.StartsWith("tinyint(1)") => LogicalType.Boolean,
            "bit" when lowerColumnType == "bit(1)" => LogicalType.Boolean,
            "bigint" when isUnsigned => LogicalType.Decimal,
            "tinyint" or "bigint" or "int" or "integer" or "smallint" or "mediumint" or "year" => LogicalType.Integer,
            "char" when charLength == 36 => LogicalType.Uuid,
            "varchar" or "char" or "set" => LogicalType.String,
            "tinytext" or "text" or "mediumtext" or "longtext" => LogicalType.Text,
            "decimal" or "numeric" or "double" or "real" or "float" => LogicalType.Decimal,
            "json" => LogicalType.Json,
            "enum" => LogicalType.Enum,
            "date" => LogicalType.Date,
            "datetime" or "timestamp" => LogicalType.DateTime,
            "time" => LogicalType.Time,
            "binary" or "varbinary" or "blob" or "tinyblob" or "mediumblob" or "longblob" => LogicalType.Binary,
            "geometry" or "point" or "linestring" or "polygon" or "multipoint" or "multilinestring" or "multipolygon" or "geometrycollection" or "geomcollection" => LogicalType.Spatial,
            _ => LogicalType.Unsupported,
        };
    }

    public static string NativeType(string dataType, string columnType)
    {
        var t = dataType.ToLowerInvariant();
        // Unsigned types get an " unsigned" suffix, as in int unsigned, while a plain tinyint is
        // named tinyint signed.
        return columnType.ToLowerInvariant().Contains("unsigned") ? t + " unsigned" : t == "tinyint" ? "tinyint signed" : t;
    }

    /// <summary>
    /// Captures each single-quoted literal, allowing doubled quotes inside it, so enum('a','it''s')
    /// yields a and it's.
    /// </summary>
    [GeneratedRegex(@"'((?:[^']|'')*)'")]
    private static partial Regex EnumValue();

    public static IReadOnlyList<string> EnumValues(string columnType)
        => EnumValue().Matches(columnType).Select(m => m.Groups[1].Value.Replace("''", "'")).ToList();
}
