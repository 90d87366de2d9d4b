using Mantenedores.Core.Query;
using Mantenedores.Core.Schema;

namespace Mantenedores.Core.Security;

/// <summary>
/// Alcance de una sesión embebida: las operaciones, tablas y tableros que el token permite, y los
/// filtros por fila que fijan la identificación de la instancia.
/// </summary>
public sealed class EmbedScope(
    string app, DataOperation operations, IReadOnlySet<string> tables, IReadOnlySet<string> dashboards)
{
    public string App { get; } = app;
    public DataOperation Operations { get; } = operations;

    /// <summary>Claves de <see cref="TableKey"/> de las tablas permitidas.</summary>
    public IReadOnlySet<string> Tables { get; } = tables;
    public IReadOnlySet<string> Dashboards { get; } = dashboards;

    /// <summary>Filtros del token: nombre del filtro → valor.</summary>
    public IReadOnlyDictionary<string, string> Filters { get; init; } = new Dictionary<string, string>();

    /// <summary>Columna de cada filtro por tabla: <c>esquema.tabla.filtro</c> (minúsculas) → columna.</summary>
    public IReadOnlyDictionary<string, string> FilterColumns { get; init; } = new Dictionary<string, string>();

    /// <summary>Tablas que no se filtran: <c>esquema.tabla</c> en minúsculas.</summary>
    public IReadOnlySet<string> Unfiltered { get; init; } = new HashSet<string>();

    public bool HasFilters => Filters.Count > 0;

    public static string TableKey(string connection, string schema, string table)
        => $"{connection}/{schema}/{table}".ToLowerInvariant();

    public bool HasConnection(string connection)
        => Tables.Any(t => t.StartsWith(connection.ToLowerInvariant() + "/", StringComparison.Ordinal));

    public bool HasTable(string connection, string schema, string table)
        => Tables.Contains(TableKey(connection, schema, table));

    /// <summary>
    /// La tabla con cada filtro fijado en su columna (valor fijo y solo lectura). Una tabla sin
    /// filtro vuelve tal cual; una donde ningún filtro cae en una columna, <c>null</c>.
    /// </summary>
    public TableInfo? WithRowFilter(TableInfo table, bool editing)
    {
        var tableKey = $"{table.Schema}.{table.Name}".ToLowerInvariant();
        if (!HasFilters || Unfiltered.Contains(tableKey)) return table;
        var fixedColumns = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (filter, value) in Filters)
        {
            var name = FilterColumns.GetValueOrDefault($"{tableKey}.{filter.ToLowerInvariant()}") ?? filter;
            if (table.FindColumn(name) is { } column)
                fixedColumns[column.Name] = ValueConverter.FromString(column, value);
        }
        if (fixedColumns.Count == 0) return null;
        return table with
        {
            Columns = table.Columns.Select(c => fixedColumns.TryGetValue(c.Name, out var v)
                ? c with { FixedValue = v, ForcedReadOnly = true }
                : c).ToList(),
        };
    }
}
