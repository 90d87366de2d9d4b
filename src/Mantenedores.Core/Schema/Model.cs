/*
 * Builds an in-memory schema graph from flat catalog rows. Column and key rows are filtered by an
 * optional schema list, grouped per table under a case-insensitive composite key, and merged into
 * table records with primary, unique and foreign keys plus a display column. A second pass turns
 * foreign keys into each referenced table's incoming list, sorts the tables and fingerprints the
 * result. SchemaSnapshot then reduces a built schema to tables, column type text, primary keys and
 * foreign keys.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Mantenedores.Core.Schema;

public sealed record RawKeyColumn(
    string Name, KeyKind Kind, string Schema, string Table, string Column, int Position,
    string? RefSchema = null, string? RefTable = null, string? RefColumn = null);

/// <summary>
/// Ensambla el grafo a partir de filas crudas y calcula una huella estable
/// del esquema.
/// </summary>
public static class SchemaAssembler
{
    public static DatabaseSchema Assemble(
        IEnumerable<RawTable> tables,
        IEnumerable<RawColumn> columns,
        IEnumerable<RawKeyColumn> keys,
        IReadOnlyCollection<string>? includeSchemas = null)
    {
        var cmp = StringComparer.OrdinalIgnoreCase;

        // A null or empty list includes every schema; otherwise matching ignores case.
        bool Include(string schema) =>
            includeSchemas is null || includeSchemas.Count == 0 || includeSchemas.Contains(schema, cmp);

        var colsByTable = columns
            .Where(c => Include(c.Schema))
            .GroupBy(c => Key(c.Schema, c.Table))
            .ToDictionary(g => g.Key, g => g.Select(c => c.Column).OrderBy(c => c.Ordinal).ToList());

        var keysByTable = keys
            .Where(k => Include(k.Schema))
            .GroupBy(k => Key(k.Schema, k.Table))
            .ToDictionary(g => g.Key, g => g.ToList());

        var built = new List<TableInfo>();

        foreach (var t in tables.Where(t => Include(t.Schema)))
        {
            var tableKey = Key(t.Schema, t.Name);
            // Tables with no column or key rows get empty lists instead of a failed lookup.
            var cols = colsByTable.GetValueOrDefault(tableKey) ?? new List<ColumnInfo>();
            var tableKeys = keysByTable.GetValueOrDefault(tableKey) ?? new List<RawKeyColumn>();

            var pkCols = tableKeys.Where(x => x.Kind == KeyKind.PrimaryKey).OrderBy(x => x.Position).ToList();
            var pk = pkCols.Select(x => x.Column).ToList();

            var uniques = tableKeys.Where(x => x.Kind == KeyKind.Unique).GroupBy(x => x.Name)
                .Select(g => new UniqueKeyInfo(g.Key, g.OrderBy(x => x.Position).Select(x => x.Column).ToList())).ToList();

            // Foreign keys whose referenced schema is excluded are dropped, so no table points at
            // a table missing from the result.
            var fks = tableKeys.Where(x => x.Kind == KeyKind.ForeignKey).GroupBy(x => x.Name)
                .Select(g =>
                {
                    // Parts are ordered by position so columns and referenced columns stay paired;
                    // the referenced schema and table are read from the first part only.
                    var parts = g.OrderBy(x => x.Position).ToList();
                    return new ForeignKeyInfo
                    {
                        Name = g.Key, Schema = t.Schema, Table = t.Name,
                        Columns = parts.Select(x => x.Column).ToList(),
                        RefSchema = parts[0].RefSchema!, RefTable = parts[0].RefTable!,
                        RefColumns = parts.Select(x => x.RefColumn!).ToList(),
                    };
                })
                .Where(fk => Include(fk.RefSchema)).ToList();

            // Primary key membership is matched by name, ignoring case.
            cols = cols.Select(c => c with { IsPrimaryKey = pk.Contains(c.Name, cmp) }).ToList();

            // The set of foreign key columns is passed to DisplayColumnResolver along with the
            // columns.
            var fkColumns = fks.SelectMany(f => f.Columns).ToHashSet(cmp);

            built.Add(new TableInfo
            {
                Schema = t.Schema,
                Name = t.Name,
                Kind = t.Kind,
                Columns = cols,
                PrimaryKey = pk,
                PrimaryKeyName = pkCols.FirstOrDefault()?.Name,
                UniqueKeys = uniques,
                ForeignKeys = fks,
                DisplayColumn = DisplayColumnResolver.Resolve(cols, fkColumns),
            });
        }

        // Tablas referenciadas → referencias entrantes (inverso).
        var incoming = built
            .SelectMany(t => t.ForeignKeys)
            .GroupBy(fk => Key(fk.RefSchema, fk.RefTable))
            .ToDictionary(g => g.Key, g => (IReadOnlyList<ForeignKeyInfo>)g.ToList());

        // Tables that no key references get an empty ReferencedBy. Sorting by schema, then name,
        // makes the hashed JSON independent of the input row order.
        var final = built
            .Select(t => t with
            {
                ReferencedBy = incoming.GetValueOrDefault(Key(t.Schema, t.Name)) ?? Array.Empty<ForeignKeyInfo>()
            })
            .OrderBy(t => t.Schema, cmp)
            .ThenBy(t => t.Name, cmp)
            .ToList();

        return new DatabaseSchema { Tables = final, Hash = ComputeHash(final) };
    }

    private static string ComputeHash(IReadOnlyList<TableInfo> tables)
    {
        var json = JsonSerializer.Serialize(tables);
        // Only the first 16 hex characters, the first 8 bytes of the digest, are kept.
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(json))).Substring(0, 16);
    }

    internal static string Key(string schema, string table) => $"{schema}\u0001{table}".ToLowerInvariant();
}

public sealed record SchemaSnapshot(IReadOnlyList<SnapshotTable> Tables)
{
    public static SchemaSnapshot From(DatabaseSchema schema) => new(
        schema.Tables.Select(t => new SnapshotTable(
            t.Schema, t.Name, t.Kind,
            t.Columns.OrderBy(c => c.Ordinal)
                .Select(c => new SnapshotColumn(c.Name, TypeText(c), c.IsNullable)).ToList(),
            t.HasVirtualPrimaryKey ? Array.Empty<string>() : t.PrimaryKey,
            t.ForeignKeys.Select(f => new SnapshotForeignKey(f.Name, f.Columns, f.RefSchema, f.RefTable, f.RefColumns)).ToList())).ToList());

    private static string TypeText(ColumnInfo c)
    {
        // A negative length renders as max: a length of -1 gives "T(max)" and a length of 50 gives
        // "T(50)".
        if (c.MaxLength is { } len) return $"{c.NativeType}({(len < 0 ? "max" : len)})";
        // Used only when there is no length. Precision 18 with a null scale gives "T(18,0)".
        if (c.Precision is { } p && c.Type == LogicalType.Decimal) return $"{c.NativeType}({p},{c.Scale ?? 0})";
        return c.NativeType;
    }
}
