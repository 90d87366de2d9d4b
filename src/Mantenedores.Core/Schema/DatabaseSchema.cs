using System.Collections.Frozen;

namespace Mantenedores.Core.Schema;

/// <summary>Modelo inmutable del esquema leído de la base de datos.</summary>
public sealed record DatabaseSchema
{
    public required IReadOnlyList<TableInfo> Tables { get; init; }

    public required string Hash { get; init; }

    public DateTimeOffset ReadAt { get; init; } = DateTimeOffset.UtcNow;

    public IReadOnlyList<string> OverrideWarnings { get; init; } = [];

    /// <summary>
    /// Matching ignores case on both schema and name. Returns the first match, or null when none
    /// matches.
    /// </summary>
    public TableInfo? FindTable(string schema, string name) =>
        Tables.FirstOrDefault(t => string.Equals(t.Schema, schema, StringComparison.OrdinalIgnoreCase)
                                && string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
}

/// <summary>Heurística para elegir la columna que representa una fila en combos/referencias.</summary>
public static class DisplayColumnResolver
{
    /// <summary>Nombres preferidos, en orden. Se comparan en minúsculas y sin guiones bajos.</summary>
    private static readonly string[] Preferred =
        ["nombre", "name", "descripcion", "description", "titulo", "title",
         "razon_social", "razonsocial", "glosa", "detalle", "label", "codigo", "code"];

    /// <summary>
    /// Devuelve la columna que mejor representa una fila, o <c>null</c> si la tabla no tiene columnas seleccionables.
    /// Busca coincidencia exacta con los nombres preferidos, luego por inclusión, luego la primera columna de texto que
    /// no sea PK ni FK, luego la PK, luego la primera columna textual que no sea PK ni FK y por último la primera
    /// columna seleccionable.
    /// </summary>
    public static string? Resolve(IReadOnlyList<ColumnInfo> columns, IReadOnlyCollection<string> fkColumns)
    {
        var selectable = columns.Where(c => c.IsSelectable).ToList();
        if (selectable.Count == 0) return null;

        static bool IsTextual(ColumnInfo c) =>
            c.Type is LogicalType.String or LogicalType.Text or LogicalType.Spatial;

        // Every preferred name is tried for an exact match before any containment match. With
        // columns nombre_cliente and codigo, codigo wins.
        foreach (var name in Preferred)
        {
            var hit = selectable.FirstOrDefault(c => IsTextual(c) && Norm(c.Name) == Norm(name));
            if (hit is not null) return hit.Name;
        }

        // This pass matches by containment after normalising, so nombre_cliente becomes
        // nombrecliente and matches nombre.
        foreach (var name in Preferred)
        {
            var hit = selectable.FirstOrDefault(c => IsTextual(c) && Norm(c.Name).Contains(Norm(name)));
            if (hit is not null) return hit.Name;
        }

        // Only String and Text count here, not Spatial. PK and FK columns are skipped.
        var firstPlain = selectable.FirstOrDefault(c =>
            c.Type is LogicalType.String or LogicalType.Text && !c.IsPrimaryKey && !fkColumns.Contains(c.Name, StringComparer.OrdinalIgnoreCase))?.Name;
        if (firstPlain is not null) return firstPlain;

        // The middle fallback runs only when no selectable column is a PK and no String or Text
        // column qualified above, so it can only pick a Spatial column.
        return selectable.FirstOrDefault(c => c.IsPrimaryKey)?.Name
               ?? selectable.FirstOrDefault(c => IsTextual(c) && !c.IsPrimaryKey && !fkColumns.Contains(c.Name, StringComparer.OrdinalIgnoreCase))?.Name
               ?? selectable[0].Name;
    }

    /// <summary>Pasa a minúsculas y elimina los guiones bajos.</summary>
    internal static string Norm(string s) => s.Replace("_", "").ToLowerInvariant();
}
