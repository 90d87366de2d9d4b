namespace Mantenedores.Core.Schema;

/// <summary>Modos de edición de un link muchos-a-muchos: <c>selector</c>, <c>tab</c> o <c>none</c>.</summary>
public static class LinkDisplay
{
    public const string Selector = "selector";

    public const string Tab = "tab";

    public const string None = "none";

    /// <summary>
    /// Membership ignores case, so "TAB" is accepted even though the constants are lowercase.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        Selector, Tab, None
    };
}

/// <summary>
/// Relación muchos-a-muchos a través de una tabla puente: <c>BridgeTable.LocalColumn</c> apunta a la tabla dueña del link
/// y <c>BridgeTable.ForeignColumn</c> a <c>TargetTable.TargetColumn</c>. <see cref="Display"/> indica cómo se edita.
/// </summary>
public sealed record ManyToManyLink(
    string Name,
    string BridgeSchema,
    string BridgeTable,
    string LocalColumn,
    string ForeignColumn,

    string TargetSchema,
    string TargetTable,
    string TargetColumn)
{
    /// <summary>
    /// A link starts in selector mode unless init sets another value.
    /// </summary>
    public string Display { get; init; } = LinkDisplay.Selector;
}
