namespace Mantenedores.Core.Schema;

/// <summary>
/// Raw catalog rows: one per user table or view, and one per column.
/// </summary>
public sealed record RawTable(string Schema, string Name, TableKind Kind);

/// <summary>
/// Schema and Table identify the table or view that owns Column.
/// </summary>
public sealed record RawColumn(string Schema, string Table, ColumnInfo Column);
