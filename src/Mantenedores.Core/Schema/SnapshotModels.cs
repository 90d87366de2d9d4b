/*
 * Immutable records describing a table's structure (columns, primary key, foreign keys) without
 * its data; SchemaDiff compares two lists of them, matching names case-insensitively.
 */
namespace Mantenedores.Core.Schema;

public sealed record SnapshotTable(
    string Schema,
    string Name,
    TableKind Kind,
    IReadOnlyList<SnapshotColumn> Columns,
    IReadOnlyList<string> PrimaryKey,
    IReadOnlyList<SnapshotForeignKey> ForeignKeys);

public sealed record SnapshotColumn(string Name, string Type, bool IsNullable);

/// <summary>
/// Name is left out of the diff's comparison key, so renaming a foreign key with unchanged columns
/// and target reports no change.
/// </summary>
public sealed record SnapshotForeignKey(
    string Name,
    IReadOnlyList<string> Columns,
    string RefSchema,
    string RefTable,
    IReadOnlyList<string> RefColumns);
