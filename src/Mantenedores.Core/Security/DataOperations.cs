/*
 * Converts between operation names and combined DataOperation flags. Parse ORs together the flag
 * of each name it recognises, and ToNames lists every name whose flag is set in a value. Both
 * methods use the Names table.
 */
namespace Mantenedores.Core.Security;

public static class DataOperations
{
    /// <summary>Mapea un nombre textual a su operacion. Ignora mayusculas/minusculas y espacios.</summary>
    public static DataOperation Parse(IEnumerable<string> names) =>
        (names ?? [])
            .Aggregate(DataOperation.None, (acc, n) =>
                acc | (Names.TryGetValue(n.Trim(), out var op) ? op : DataOperation.None));

    /// <summary>Inverso de Parse: lista de nombres para una operacion combinada.</summary>
    public static IReadOnlyList<string> ToNames(DataOperation ops) =>
        Names.Where(kv => ops.HasFlag(kv.Value))
            .Select(kv => kv.Key)
            .ToList();

    /// <summary>
    /// Lookups ignore case, and Parse trims each name first. For example, [" Create ", "VIEW",
    /// "foo"] yields View|Create, because "foo" is not a key and adds nothing.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, DataOperation> Names =
        new Dictionary<string, DataOperation>(StringComparer.OrdinalIgnoreCase)
        {
            ["view"]   = DataOperation.View,
            ["create"] = DataOperation.Create,
            ["update"] = DataOperation.Update,
            ["delete"] = DataOperation.Delete,
            ["export"] = DataOperation.Export,
            ["import"] = DataOperation.Import,
            ["execute"] = DataOperation.Execute
        };
}
