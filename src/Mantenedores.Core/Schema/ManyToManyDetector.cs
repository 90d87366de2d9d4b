namespace Mantenedores.Core.Schema;

/// <summary>
/// Detecta tablas puente para m:n: dos FK de una sola columna que forman juntas una PK de dos columnas, y el resto
/// de las columnas se puede omitir al insertar.
/// </summary>
public static class ManyToManyDetector
{
    public static bool IsBridge(TableInfo t)
    {
        // Only base tables with exactly two FKs, each of one column, qualify.
        if (t.Kind != TableKind.Table || t.ForeignKeys.Count != 2 ||
            !t.ForeignKeys.All(f => f.IsSingleColumn))
        {
            return false;
        }

        // The set collapses two FKs over the same column, and the Count check rejects them.
        var fkCols = t.ForeignKeys.Select(f => f.Columns[0]).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The PK must be exactly those two FK columns, in any order.
        if (fkCols.Count != 2 || t.PrimaryKey.Count != 2 || !t.PrimaryKey.All(fkCols.Contains))
        {
            return false;
        }

        // Toda columna que no es FK debe poder omitirse al insertar; una columna obligatoria convierte
        // a la tabla en una entidad y no en una puente.
        return t.Columns.All(c => fkCols.Contains(c.Name) || !c.IsRequiredOnInsert);
    }

    /// <summary>
    /// Detecta todas las puentes de <paramref name="tables"/> y devuelve, por tabla referenciada (clave Schema.Name),
    /// la lista de links m:n que aparecen en ella.
    /// </summary>
    public static Dictionary<string, List<ManyToManyLink>> Detect(IReadOnlyList<TableInfo> tables)
    {
        // ToDictionary throws if two tables share schema and name ignoring case, because Key
        // lowercases both.
        var byName = tables.ToDictionary(t => Key(t.Schema, t.Name));
        var result = new Dictionary<string, List<ManyToManyLink>>();

        foreach (var t in tables.Where(IsBridge))
        {
            // Each bridge yields one link per side, listed under the table referenced by that
            // side's FK.
            for (var side = 0; side < 2; side++)
            {
                var own = t.ForeignKeys[side];
                var other = t.ForeignKeys[1 - side];
                // A side is skipped unless both referenced tables are present and each has a
                // single-column PK.
                if (!byName.TryGetValue(Key(own.RefSchema, own.RefTable), out var target) ||
                    target.PrimaryKey.Count != 1 ||
                    !byName.TryGetValue(Key(other.RefSchema, other.RefTable), out var linked) ||
                    linked.PrimaryKey.Count != 1)
                {
                    continue;
                }

                var links = result.TryGetValue(Key(target.Schema, target.Name), out var existing)
                            ? existing
                            : result[Key(target.Schema, target.Name)] = [];
                // If both FKs reference the same table, both links land in one list with the same
                // Name.
                links.Add(new ManyToManyLink(t.Name, t.Schema, t.Name, own.Columns[0], other.Columns[0],
                    linked.Schema, linked.Name, other.RefColumns[0]));
            }
        }

        // Si una tabla se vincula más de una vez por el mismo puente, el Name se repite entre sus links;
        // se desambigua sufijando la columna local.
        foreach (var links in result.Values)
        {
            for (var i = 0; i < links.Count; i++)
            {
                // The bridge comparison is ordinal and case-sensitive. Every repeat is renamed,
                // including the first, for example amigo.usuario_id and amigo.amigo_id.
                if (links.Count(x => x.BridgeSchema == links[i].BridgeSchema && x.BridgeTable == links[i].BridgeTable) > 1)
                {
                    links[i] = links[i] with {Name = links[i].BridgeTable + "." + links[i].LocalColumn};
                }
            }
        }

        return result;
    }

    internal static string Key(string s, string t) => $"{s}\u0001{t}".ToLowerInvariant();
}
