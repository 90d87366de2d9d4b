namespace Mantenedores.Core.Query;

/// <summary>Devuelve un resultado paginado como filas dinámicas (sin proyección a entidad).</summary>
public sealed record PagedResult(
    IReadOnlyList<IDictionary<string, object?>> Rows,
    long Total,
    int Page,
    int PageSize,
    bool TotalIsEstimate = false,
    bool TotalIsCapped = false);
/// <summary>
/// Pairs the value stored for an option with its pick-list display label.
/// </summary>
public sealed record LookupItem(object Value, string Label);
