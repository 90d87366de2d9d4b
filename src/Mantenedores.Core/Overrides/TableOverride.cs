using System.Text.Json;

namespace Mantenedores.Core.Overrides;

/// <summary>
/// Cambios de diseño sobre una tabla, en el mismo orden y los mismos nombres del JSON.
/// Lo que no se indica conserva lo del JSON; lo que se indica lo reemplaza.
/// </summary>
public sealed record TableOverride
{
    public string? Label { get; init; }
    public IReadOnlyDictionary<string, string>? Labels { get; init; }
    /// <summary>
    /// Null means the value is not given, so the JSON value stays. True and false both replace it.
    /// </summary>
    public bool? Hidden { get; init; }
    public bool? ReadOnly { get; init; }
    public string? DisplayColumn { get; init; }
    public string? DefaultSort { get; init; }
    public string? Group { get; init; }
    public IReadOnlyList<string>? VirtualPrimaryKey { get; init; }
    public IReadOnlyList<VirtualForeignKey>? VirtualForeignKeys { get; init; }
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? LookupFilters { get; init; }
    public IReadOnlyList<string>? Children { get; init; }
    public IReadOnlyDictionary<string, ColumnOverride>? Columns { get; init; }
    public NotifyOverride? Notify { get; init; }

    /// <summary>Tabla que contiene a esta, en una jerarquía de vista de árbol.</summary>
    public string? TreeParent { get; init; }
    public IReadOnlyDictionary<string, string>? Links { get; init; }
    /// <summary>Acciones de esta tabla.</summary>
    public IReadOnlyList<TableAction>? Actions { get; init; }
}

public sealed record TableAction
{
    /// <summary>
    /// Name and Routine default to empty strings rather than null when not set.
    /// </summary>
    public string Name { get; init; } = "";
    public string? Label { get; init; }
    public IReadOnlyDictionary<string, string>? Labels { get; init; }
    public string Routine { get; init; } = "";
    public IReadOnlyDictionary<string, ActionParameter>? Parameters { get; init; }
    public string? Confirm { get; init; }
}

public sealed record ActionParameter
{
    public string? Column { get; init; }
    public string? Value { get; init; }
    public bool? Ask { get; init; }
}
