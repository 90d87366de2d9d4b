using System.Text.Json.Serialization;

namespace Mantenedores.Core.Schema;

/// <summary>Canonical domain-level type, independent of provider spelling.</summary>
public enum LogicalType
{
    /// <summary>
    /// String is member zero, so a default or uninitialised LogicalType reads as String, not
    /// Unsupported.
    /// </summary>
    String,
    Text,
    Integer,
    Decimal,
    Boolean,
    Date,
    DateTime,
    Time,
    Uuid,
    Json,
    Enum,
    /// <summary>Blob/binary content.</summary>
    Binary,
    /// <summary>Array column (PostgreSQL arrays and similar).</summary>
    Array,
    /// <summary>Compatibility/server-generated data that must be visible but not manually writable.</summary>
    ReadOnlyText,
    Spatial,
    Unsupported,
}
