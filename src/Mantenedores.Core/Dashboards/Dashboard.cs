namespace Mantenedores.Core.Dashboards;

/// <summary>Un widget del tablero = una consulta agregada guardada + su visualización.</summary>
public sealed record DashboardWidget
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public WidgetType Type { get; init; }
    public WidgetSize Size { get; init; } = WidgetSize.M;
    /// <summary>
    /// Connection, schema and table are required, so a widget can't be built without naming its
    /// source. Id and Title fall back to empty strings and Size to M.
    /// </summary>
    public required string Connection { get; init; }
    public required string Schema { get; init; }
    public required string Table { get; init; }
    /// <summary>Group by + medida (función y columna).</summary>
    public Query.AggregateRequest Query { get; init; } = new();
}

/// <summary>Compartir con un perfil; CanEdit → además lo pueden editar (los que no, "sólo ver").</summary>
public sealed record DashboardShare(string Profile, bool CanEdit = false);

/// <summary>Un tablero del usuario: nombre + widgets.</summary>
public sealed record Dashboard
{
    /// <summary>
    /// InMemoryDashboardStore keys by this Id, so saving another dashboard with the same Id
    /// replaces the first.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string? Description { get; init; }
    /// <summary>Login del creador.</summary>
    public required string Owner { get; init; }
    /// <summary>
    /// Defaults to an empty list, as Shares does, so a dashboard built without them never has null
    /// collections.
    /// </summary>
    public IReadOnlyList<DashboardWidget> Widgets { get; init; } = [];
    /// <summary>Perfiles con los que se comparte (puede estar vacío = privado).</summary>
    public IReadOnlyList<DashboardShare> Shares { get; init; } = [];
    /// <summary>Fecha de creación (auditoría simple del tablero).</summary>
    public DateTimeOffset CreatedAt { get; init; }
    /// <summary>Última modificación (auditoría simple del tablero).</summary>
    public DateTimeOffset UpdatedAt { get; init; }
    /// <summary>Quién la modificó la última vez.</summary>
    public string? UpdatedBy { get; init; }
    /// <summary>Link público activo del tablero, si está activado.</summary>
    public DashboardPublicLink? Public { get; init; }
}

/// <summary>Token de acceso público a un tablero, habilitado sólo para perfiles seleccionados.</summary>
public sealed record DashboardPublicLink(
    string Token,
    DateTimeOffset CreatedAt,
    string CreatedBy,
    IReadOnlyList<string> Roles);
