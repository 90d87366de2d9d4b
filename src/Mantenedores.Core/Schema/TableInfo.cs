using System.Text.Json;
using System.Text.Json.Serialization;
using Mantenedores.Core.Notifications;
using Mantenedores.Core.Overrides;
using Mantenedores.Core.Security;

namespace Mantenedores.Core.Schema;

/// <summary>
/// Every Can* flag is derived from Kind, PrimaryKey, ForcedReadOnly, Actions and Access, so set
/// those rather than the flags.
/// </summary>
public sealed record TableInfo
{
    public required string Schema { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// Any kind other than Table makes IsEditable false, which turns off create, update, delete and
    /// import; export still depends only on Access.
    /// </summary>
    public TableKind Kind { get; init; } = TableKind.Table;
    public required IReadOnlyList<ColumnInfo> Columns { get; init; }

    /// <summary>
    /// An empty list means the table has no key, so it is not editable and CanExecute is false.
    /// </summary>
    public IReadOnlyList<string> PrimaryKey { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Name of the primary-key constraint, or null for a keyless (heap) table.
    /// </summary>
    public string? PrimaryKeyName { get; init; }

    public IReadOnlyList<UniqueKeyInfo> UniqueKeys { get; init; } = Array.Empty<UniqueKeyInfo>();

    /// <summary>Foreign keys declared on this table.</summary>
    public IReadOnlyList<ForeignKeyInfo> ForeignKeys { get; init; } = Array.Empty<ForeignKeyInfo>();

    /// <summary>Foreign keys declared on OTHER tables that point here.</summary>
    public IReadOnlyList<ForeignKeyInfo> ReferencedBy { get; init; } = Array.Empty<ForeignKeyInfo>();

    public IReadOnlyList<ForeignKeyInfo> Children { get; init; } = Array.Empty<ForeignKeyInfo>();

    /// <summary>Many-to-many links reachable from this table.</summary>
    public IReadOnlyList<ManyToManyLink> ManyToMany { get; init; } = Array.Empty<ManyToManyLink>();

    /// <summary>True for a table that exists only to relate two others.</summary>
    public bool IsBridge { get; init; }

    /// <summary>Single FK pointing at its own table (e.g. categories.parent_id).</summary>
    public ForeignKeyInfo? SelfReference { get; init; }

    /// <summary>
    /// For example, Schema "sales" and Name "orders" give "sales.orders".
    /// </summary>
    public string FullName => $"{Schema}.{Name}";
    public bool HasPrimaryKey => PrimaryKey.Count > 0;

    /// <summary>Only plain tables with a primary key that are not forced read-only can be edited.</summary>
    public bool IsEditable => Kind == TableKind.Table && HasPrimaryKey && !ForcedReadOnly;

    /// <summary>
    /// Notify and Access are left out of JSON, so deserialized instances fall back to None and All.
    /// </summary>
    [JsonIgnore]
    public TableNotify Notify { get; init; } = TableNotify.None;

    /// <summary>Allowed data verbs of this table in the current context; defaults to <see cref="DataOperation.All" />.</summary>
    [JsonIgnore]
    public DataOperation Access { get; init; } = DataOperation.All;

    /// <summary>True when at least one column carries a <see cref="ColumnInfo.FixedValue" />.</summary>
    [JsonIgnore]
    public bool HasRowFilter => Columns.Any(c => c.FixedValue is not null);

    /// <summary>True when the table is editable and the session may insert rows (<see cref="DataOperation.Create" />).</summary>
    public bool CanCreate => IsEditable && Access.HasFlag(DataOperation.Create);

    /// <summary>True when the table has at least one registered <see cref="TableAction" />, a primary key, and the session holds <see cref="DataOperation.Execute" />.</summary>
    public bool CanExecute => Actions.Count > 0 && HasPrimaryKey && Access.HasFlag(DataOperation.Execute);

    /// <summary>True when the table is editable and the session may update rows.</summary>
    public bool CanUpdate => IsEditable && Access.HasFlag(DataOperation.Update);

    /// <summary>True when the table is editable and the session may delete rows.</summary>
    public bool CanDelete => IsEditable && Access.HasFlag(DataOperation.Delete);

    /// <summary>True when the session holds <see cref="DataOperation.Export" />.</summary>
    public bool CanExport => Access.HasFlag(DataOperation.Export);

    /// <summary>True when the table is editable and the session holds both <see cref="DataOperation.Import" /> and <see cref="DataOperation.Create" />.</summary>
    public bool CanImport => IsEditable && Access.HasFlag(DataOperation.Import) && Access.HasFlag(DataOperation.Create);

    /// <summary>Column to show in relation pickers; may be supplied administratively.</summary>
    public string? DisplayColumn { get; init; }

    /// <summary>Human-readable display name.</summary>
    public string Label { get; init; } = string.Empty;

    /// <summary>Per-column display labels.</summary>
    public IReadOnlyDictionary<string, string>? Labels { get; init; }

    /// <summary>
    /// With no actions, CanExecute stays false whatever Access holds.
    /// </summary>
    public IReadOnlyList<TableAction> Actions { get; init; } = Array.Empty<TableAction>();

    /// <summary>
    /// Hidden does not affect any Can* flag.
    /// </summary>
    public bool Hidden { get; init; }

    /// <summary>True when the override explicitly marks the table read-only.</summary>
    public bool ForcedReadOnly { get; init; }

    /// <summary>Free-text section label used to group tables.</summary>
    public string? Group { get; init; }

    /// <summary>Optional initial <c>ORDER BY</c> fragment.</summary>
    public string? DefaultSort { get; init; }

    public bool HasVirtualPrimaryKey { get; init; }

    /// <summary>
    /// Matches case-insensitively and returns null when no column matches; if two names differ only
    /// by case, the first in Columns wins.
    /// </summary>
    public ColumnInfo? FindColumn(string name) =>
        Columns.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only single-column foreign keys are searched, so a column that belongs to a composite key
    /// returns null.
    /// </summary>
    public ForeignKeyInfo? ForeignKeyFor(string column) =>
        ForeignKeys.FirstOrDefault(fk => fk.IsSingleColumn && string.Equals(fk.Columns[0], column, StringComparison.OrdinalIgnoreCase));
}
