namespace Mantenedores.Core.Schema;

/// <summary>
/// Filtro posicional de un lookup compuesto: la columna <c>RefColumn</c> del referenciado debe tomar el valor que traiga
/// <c>LocalColumn</c>.
/// </summary>
public sealed record LookupFilter(string RefColumn, string LocalColumn);

/// <summary>Clave foránea de una tabla hacia otra.</summary>
public sealed record ForeignKeyInfo
{
    public required string Name { get; init; }

    public required string Schema { get; init; }

    public required string Table { get; init; }

    /// <summary>Columnas de la tabla origen (en orden).</summary>
    public required IReadOnlyList<string> Columns { get; init; }

    /// <summary>
    /// Columns[i] references RefColumns[i], so both lists must have the same length and order.
    /// </summary>
    public required string RefSchema { get; init; }

    public required string RefTable { get; init; }

    /// <summary>Columnas referenciadas en la tabla destino (en el mismo orden posicional que <see cref="Columns"/>).</summary>
    public required IReadOnlyList<string> RefColumns { get; init; }

    /// <summary>
    /// True only for exactly one column. LabelColumn reads Columns[^1] and throws on an empty list.
    /// </summary>
    public bool IsSingleColumn => Columns.Count == 1;

    /// <summary>Última columna de la tabla origen que forma la FK.</summary>
    public string LabelColumn => Columns[^1];

    /// <summary>Filtros posicionales que acotan un lookup compuesto. Vacío por defecto.</summary>
    public IReadOnlyList<LookupFilter> LookupFilters { get; init; } = [];
}
