using System.Collections.Generic;

namespace Mantenedores.Core.Query;

public sealed record AggregateRequest
{
    /// <summary>
    /// When Limit is not set, 50 rows are requested. MaxLimit marks 500 as the upper bound.
    /// </summary>
    public const int DefaultLimit = 50;
    public const int MaxLimit = 500;

    public AggregateFunction Function { get; init; }
    public string? Column { get; init; }
    public IReadOnlyList<AggregateGroup> GroupBy { get; init; } = [];
    public AggregateOrder? Order { get; init; }
    public int Limit { get; init; } = DefaultLimit;

    // Mismo dialecto de filtros que ListRequest: rangos por sufijos (_gte/_lte/_gt/_lt)
    // y exactos (IS NOT DISTINCT FROM).
    public IReadOnlyDictionary<string, string> Filters { get; init; } = new Dictionary<string, string>();
    public IReadOnlyDictionary<string, string> Exact { get; init; } = new Dictionary<string, string>();

    // Una sola columna de fecha, ya validada por el caller contra la allowlist.
    public string? DateColumn { get; init; }
    /// <summary>
    /// From and To stay raw strings here. This record does no parsing or range check on them.
    /// </summary>
    public string? From { get; init; }
    public string? To { get; init; }
}

public sealed record AggregateRow(object? Key, string? Label, object? Key2, string? Label2, object? Value);

public sealed record AggregateResult(IReadOnlyList<AggregateRow> Rows, bool Truncated);
