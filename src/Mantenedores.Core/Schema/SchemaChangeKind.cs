using System.Text.Json.Serialization;

namespace Mantenedores.Core.Schema;

/// <summary>
/// Kind of a difference between the schema observed now and the snapshot.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SchemaChangeKind
{
    /// <summary>
    /// Serialized by name, so reordering members keeps stored JSON readable; renaming does not.
    /// </summary>
    TableAdded, TableRemoved, TableKindChanged,
    ColumnAdded, ColumnRemoved, ColumnTypeChanged, ColumnNullabilityChanged,
    PrimaryKeyChanged, ForeignKeyAdded, ForeignKeyRemoved,
}
