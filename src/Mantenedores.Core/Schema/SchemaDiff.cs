namespace Mantenedores.Core.Schema;

/// <summary>
/// Compara dos fotografías del esquema y lista los cambios.
///
/// No conoce la base, ni HTTP, ni archivos: solo recibe dos
/// <see cref="SchemaSnapshot"/> —la estructura de cada tabla y no sus datos—
/// y devuelve la diferencia (ver <see cref="SchemaChange"/>).
///
/// El orden de los resultados es estable (por esquema, tabla y tipo de cambio),
/// para que la página del administrador se vea igual cada día y las pruebas
/// puedan verificarlo sin depender del orden del diccionario interno.
/// </summary>
public static class SchemaDiff
{
    /// <summary>
    /// Diferencia entre <paramref name="before"/> (lo guardado la última vez)
    /// y <paramref name="after"/> (lo que tiene la base ahora).
    /// </summary>
    /// <returns>
    /// Lista ordenada de los cambios. Vacía si ambas fotografías describen
    /// exactamente la misma estructura.
    /// </returns>
    public static IReadOnlyList<SchemaChange> Compare(SchemaSnapshot before, SchemaSnapshot after)
    {
        StringComparer comparer = StringComparer.OrdinalIgnoreCase;

        // ToDictionary throws if two tables share a schema and name ignoring case, so each
        // snapshot must list each table only once.
        Dictionary<string, SnapshotTable> old = before.Tables.ToDictionary(t => Key(t.Schema, t.Name));
        Dictionary<string, SnapshotTable> now = after.Tables.ToDictionary(t => Key(t.Schema, t.Name));

        var changes = new List<SchemaChange>();

        // --- Tabla nueva ---------------------------------------------------
        foreach (SnapshotTable t in after.Tables.Where(t => !old.ContainsKey(Key(t.Schema, t.Name))))
        {
            changes.Add(new SchemaChange(
                SchemaChangeKind.TableAdded, t.Schema, t.Name, null,
                (t.Kind == TableKind.View ? "Vista" : "Tabla") + " nueva"));
        }

        // --- Tabla eliminada -----------------------------------------------
        foreach (SnapshotTable t in before.Tables.Where(t => !now.ContainsKey(Key(t.Schema, t.Name))))
        {
            changes.Add(new SchemaChange(
                SchemaChangeKind.TableRemoved, t.Schema, t.Name, null,
                (t.Kind == TableKind.View ? "Vista" : "Tabla") + " eliminada"));
        }

        // --- Tablas que existían en ambas: comparar por dentro --------------
        foreach (SnapshotTable a in after.Tables)
        {
            // Tables only in after were already reported as new above.
            if (!old.TryGetValue(Key(a.Schema, a.Name), out SnapshotTable? b))
            {
                continue; // recién creada
            }

            void Add(SchemaChangeKind k, string? col, string d)
                => changes.Add(new SchemaChange(k, a.Schema, a.Name, col, d));

            // Pasó de ser tabla a vista (o al revés).
            if (a.Kind != b.Kind)
            {
                Add(SchemaChangeKind.TableKindChanged, null,
                    a.Kind == TableKind.View ? "Ahora es una vista" : "Ahora es una tabla");
            }

            // Columns are matched ignoring case, and a duplicate name in either snapshot makes
            // ToDictionary throw.
            Dictionary<string, SnapshotColumn> oldCols = b.Columns.ToDictionary(c => c.Name, comparer);
            Dictionary<string, SnapshotColumn> newCols = a.Columns.ToDictionary(c => c.Name, comparer);

            // --- Columna nueva -------------------------------------------
            foreach (SnapshotColumn c in a.Columns.Where(c => !oldCols.ContainsKey(c.Name)))
            {
                Add(SchemaChangeKind.ColumnAdded, c.Name,
                    "Columna nueva (" + c.Type + (c.IsNullable ? "" : ", obligatoria") + ")");
            }

            // --- Columna eliminada ---------------------------------------
            foreach (SnapshotColumn c in b.Columns.Where(c => !newCols.ContainsKey(c.Name)))
            {
                Add(SchemaChangeKind.ColumnRemoved, c.Name, "Columna eliminada");
            }

            // --- Columna que existía y cambió ----------------------------
            foreach (SnapshotColumn c in a.Columns)
            {
                if (!oldCols.TryGetValue(c.Name, out SnapshotColumn? oldColumn))
                {
                    continue;
                }

                // Type names are compared ignoring case, so "INT" to "int" is not a change.
                if (!string.Equals(oldColumn.Type, c.Type, StringComparison.OrdinalIgnoreCase))
                {
                    Add(SchemaChangeKind.ColumnTypeChanged, c.Name, "Tipo: " + oldColumn.Type + " → " + c.Type);
                }

                if (oldColumn.IsNullable != c.IsNullable)
                {
                    Add(SchemaChangeKind.ColumnNullabilityChanged, c.Name,
                        c.IsNullable ? "Ahora acepta vacíos" : "Ahora es obligatoria");
                }
            }

            // --- Clave primaria ------------------------------------------
            if (!a.PrimaryKey.SequenceEqual(b.PrimaryKey, comparer))
            {
                // The comparison is ordered, so a key going from (A, B) to (B, A) is reported as a
                // change.
                Add(SchemaChangeKind.PrimaryKeyChanged, null,
                    "Clave primaria: " + Cols(b.PrimaryKey) + " → " + Cols(a.PrimaryKey));
            }

            // --- Relaciones (claves foráneas) ----------------------------
            HashSet<string> oldFks = b.ForeignKeys.Select(Fk).ToHashSet();
            HashSet<string> newFks = a.ForeignKeys.Select(Fk).ToHashSet();

            foreach (SnapshotForeignKey f in a.ForeignKeys.Where(f => !oldFks.Contains(Fk(f))))
            {
                // Only a single-column relation names its column. A composite one gets null, which
                // sorts ahead of named columns.
                Add(SchemaChangeKind.ForeignKeyAdded,
                    f.Columns.Count == 1 ? f.Columns[0] : null,
                    "Relación nueva: " + string.Join(", ", f.Columns) + " → " + f.RefTable);
            }

            foreach (SnapshotForeignKey f in b.ForeignKeys.Where(f => !newFks.Contains(Fk(f))))
            {
                Add(SchemaChangeKind.ForeignKeyRemoved,
                    f.Columns.Count == 1 ? f.Columns[0] : null,
                    "Relación eliminada: " + string.Join(", ", f.Columns) + " → " + f.RefTable);
            }
        }

        // Kind sorts by the enum's numeric value, so reordering SchemaChangeKind changes the page
        // order.
        return changes
            .OrderBy(c => c.Schema, comparer)
            .ThenBy(c => c.Table, comparer)
            .ThenBy(c => c.Kind)
            .ThenBy(c => c.Column, comparer)
            .ToList();
    }

    private static string Cols(IReadOnlyList<string> c)
        => c.Count == 0 ? "(ninguna)" : string.Join(", ", c);

    /// <summary>
    /// Lowercasing makes table matching ignore case. The \x1 separator keeps ("a", "b.c") and
    /// ("a.b", "c") from colliding, so Key("dbo", "Clientes") is "dbo\x1clientes".
    /// </summary>
    internal static string Key(string schema, string table)
        => (schema + "\x1" + table).ToLowerInvariant();

    /// <summary>
    /// A relation is identified only by its columns and its target, lowercased, so renaming the
    /// constraint reports nothing. Changing one column reports a removal plus an addition. Example:
    /// [ClienteId] to dbo.Clientes(Id) gives "clienteid→dbo.clientes(id)".
    /// </summary>
    internal static string Fk(SnapshotForeignKey f)
        => $"{string.Join(",", f.Columns)}→{f.RefSchema}.{f.RefTable}({string.Join(",", f.RefColumns)})".ToLowerInvariant();
}
