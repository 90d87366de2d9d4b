using Mantenedores.Core.Schema;

namespace Mantenedores.Providers.SqlServer;

/// <summary>Tipo nativo de SQL Server a tipo lógico del framework. Pura y testeable.</summary>
public static class SqlServerTypeMapper
{
    /// <summary>
    /// Matching ignores case. For character types, a null maxLength means MAX and maps to Text, and
    /// any length maps to String. Unlisted types map to Unknown.
    /// </summary>
    public static (LogicalType LogicalType, bool HasTimeZone) Map(string typeName, int? maxLength)
    {
        return typeName.ToLowerInvariant() switch
        {
            "tinyint" or "smallint" or "int" or "bigint" => (LogicalType.Integer, false),
            "decimal" or "numeric" or "money" or "float" or "smallmoney" or "real" => (LogicalType.Decimal, false),
            "bit" => (LogicalType.Boolean, false),
            // Sin longitud ⇒ MAX.
            "varchar" or "nvarchar" or "nchar" or "char" => (maxLength is null ? LogicalType.Text : LogicalType.String, false),
            "xml" or "ntext" or "text" => (LogicalType.Text, false),
            "date" => (LogicalType.Date, false),
            "datetime" or "datetime2" or "smalldatetime" => (LogicalType.DateTime, false),
            "datetimeoffset" => (LogicalType.DateTime, true),
            "time" => (LogicalType.Time, false),
            "uniqueidentifier" => (LogicalType.Uuid, false),
            "binary" or "image" or "rowversion" or "varbinary" or "timestamp" => (LogicalType.Binary, false),
            "geometry" or "geography" => (LogicalType.Spatial, false),
            "hierarchyid" => (LogicalType.ReadOnlyText, false),
            _ => (LogicalType.Unsupported, false),
        };
    }

    /// <summary>
    /// max_length viene en bytes; las columnas Unicode miden en caracteres la mitad. -1 es MAX y no tiene
    /// longitud útil.
    /// </summary>
    public static int? CharLength(string typeName, int maxLengthBytes)
    {
        // -1 means MAX and is checked first. Halved, it would give 0 by integer division instead
        // of no length.
        if (maxLengthBytes == -1) return null;
        bool unicode = typeName.ToLowerInvariant() is "nchar" or "nvarchar";
        // nchar(10) has max_length 20 and gives 10. char, varchar and binary lengths pass through
        // unchanged.
        return unicode ? maxLengthBytes / 2 : maxLengthBytes;
    }
}
