namespace Mantenedores.Core.Schema;

/// <summary>
/// One raw row from a routine parameter query, as consumed by <see cref="RoutineAssembler"/>.
/// </summary>
public sealed record RawRoutineParameter(
    string RoutineId,
    string Schema,
    string Name,
    RoutineKind Kind,
    string ParameterName,
    int Ordinal,
    string? NativeType,
    LogicalType Type,
    bool IsOutput);
