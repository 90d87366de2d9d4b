namespace Mantenedores.Core.Schema;

public sealed record RoutineInfo(string Schema, string Name, RoutineKind Kind, IReadOnlyList<RoutineParameter> Parameters)
{
    public string FullName => $"{Schema}.{Name}";
}

/// <summary>
/// Ordinal is the 1-based position among input parameters only, as renumbered by RoutineAssembler.
/// </summary>
public sealed record RoutineParameter(string Name, int Ordinal, string NativeType, LogicalType Type)
{
    /// <summary>
    /// Views the parameter as a nullable pseudo-column so it can reuse column-based code.
    /// </summary>
    public ColumnInfo AsColumn() => new()
    {
        Name = Name,
        NativeType = NativeType,
        Type = Type,
        IsNullable = true,
    };
}
