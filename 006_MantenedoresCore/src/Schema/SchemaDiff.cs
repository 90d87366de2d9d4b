namespace Mantenedores.Core.Schema;

public enum SchemaChangeKind
{
    TableAdded,
    TableRemoved,
    ColumnAdded,
    ColumnRemoved,
    ColumnTypeChanged,
    PrimaryKeyChanged,
    ForeignKeyAdded,
    ForeignKeyRemoved,
}

/// <summary>
/// Column is nullable for changes that concern no single column.
/// </summary>
public sealed record SchemaChange(
    SchemaChangeKind Kind,
    string Schema,
    string Table,
    string? Column,
    string Description);
