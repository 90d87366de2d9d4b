/*
 * Immutable record of one schema change, giving its kind, schema, table, an optional column and a
 * readable description.
 */
namespace Mantenedores.Core.Schema;

public sealed record SchemaChange(
    SchemaChangeKind Kind,
    string Schema,
    string Table,
    string? Column,
    string Description);
