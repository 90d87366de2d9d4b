/*
 * Models a list query request with paging, sorting, range and exact filters, free-text search and
 * a keyset cursor, plus parsing of a comma-separated sort string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mantenedores.Core.Query;

public sealed record SortSpec(string Column, bool Descending = false)
{
    /// <summary>
    /// Splits on commas, trimming and dropping blank entries; a leading '-' marks descending and is
    /// stripped with the rest trimmed, so "name, -id" gives name ascending then id descending, and
    /// a bare "-" leaves an empty column that is discarded.
    /// </summary>
    public static IReadOnlyList<SortSpec> ParseList(string? text) =>
        (text ?? "")
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.StartsWith('-') ? new SortSpec(s[1..].Trim(), true) : new SortSpec(s, false))
            .Where(s => s.Column.Length > 0)
            .ToList();
}

public sealed record ListRequest
{
    public int Page { get; init; } = 1;
    public int PageSize { get; init; } = 25;
    public const int MaxPageSize = 200;
    /// <summary>Offset numerico explicito.</summary>
    public long? Skip { get; init; }
    public IReadOnlyList<SortSpec> Sort { get; init; } = Array.Empty<SortSpec>();
    public IReadOnlyDictionary<string, string> Filters { get; init; } = new Dictionary<string, string>(); // range suffixes: X_gte/X_lte/...
    public IReadOnlyDictionary<string, string> Exact { get; init; } = new Dictionary<string, string>();   // igualdad exacta (IS NOT DISTINCT FROM)
    public string? Search { get; init; }
    /// <summary>Cursor keyset esperado: primer campo del ORDER BY ("&lt;valor&gt;|&lt;id&gt;"); vacío=primera página.</summary>
    public string? After { get; init; }
}
