/*
 * Groups the raw parameter rows by RoutineId after filtering by schema, then turns each group into
 * a RoutineInfo. A routine is dropped when it collides with another on schema and name, when it is
 * a procedure with an output parameter, or when it has an unnamed input row. The kept routines are
 * sorted by schema and then name, ignoring case.
 */
namespace Mantenedores.Core.Schema;

/// <summary>
/// Turns the flat rows each metadata provider returns into routines, and applies the
/// exposure rules. Pure — no database access.
/// </summary>
public static class RoutineAssembler
{
    public static IReadOnlyList<RoutineInfo> Assemble(
        IEnumerable<RawRoutineParameter> rows,
        IReadOnlyCollection<string>? includeSchemas)
    {
        var cmp = StringComparer.OrdinalIgnoreCase;

        var groups = rows
            .Where(r => IsIncluded(r.Schema))
            .GroupBy(r => r.RoutineId)
            .ToList();

        // When two RoutineIds map to the same schema and name, ignoring case, both ids go into
        // this set and both routines are skipped.
        var ambiguous = groups
            .GroupBy(g => (g.First().Schema.ToLowerInvariant(), g.First().Name.ToLowerInvariant()))
            .Where(g => g.Count() > 1)
            .SelectMany(g => g.Select(x => x.Key))
            .ToHashSet();

        var result = new List<RoutineInfo>();
        foreach (var g in groups)
        {
            if (ambiguous.Contains(g.Key))
                continue;

            var first = g.First();
            var real = g.Where(r => r.ParameterName is { Length: > 0 })
                        .OrderBy(r => r.Ordinal)
                        .ToList();

            // Procedures with output parameters are not exposed.
            if (first.Kind == RoutineKind.Procedure && real.Any(p => p.IsOutput))
                continue;

            // Ordinals are renumbered from 1 over the input rows only, so source ordinals 0
            // (output), 1 and 2 become 1 and 2.
            var parameters = real.Where(p => !p.IsOutput)
                                 .Select((p, i) => new RoutineParameter(
                                     p.ParameterName,
                                     i + 1,
                                     p.NativeType ?? "",
                                     p.Type))
                                 .ToList();

            // Exposure rules: an input parameter left unnamed cannot be bound.
            var rejected = g.Any(r => r.ParameterName == "" && !r.IsOutput);
            if (rejected)
                continue;

            result.Add(new RoutineInfo(first.Schema, first.Name, first.Kind, parameters));
        }

        return result.OrderBy(r => r.Schema, cmp).ThenBy(r => r.Name, cmp).ToList();

        // A null or empty include list lets every schema through, and matching ignores case.
        bool IsIncluded(string schema) =>
            includeSchemas is null || includeSchemas.Count == 0 || includeSchemas.Contains(schema, cmp);
    }
}
