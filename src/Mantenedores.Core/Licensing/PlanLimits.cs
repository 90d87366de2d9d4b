using Mantenedores.Core.Errors;

namespace Mantenedores.Core.Licensing;

/// <summary>
/// Qué ofrece cada plan y cuándo hay que pararse. Donde un tope es <c>null</c> no corta.
/// </summary>
public sealed record PlanLimits(
    Plan Plan,
    int? Users,
    int? Connections,
    int? Tables,
    int? AuditDays,
    int? Dashboards = null,
    int Widgets = PlanLimits.BusinessWidgets,
    int? EmbedApps = null)
{
    /// <summary>Apps embebidas del plan Pro.</summary>
    public const int ProEmbedApps = 3;

    /// <summary>Puestos base del Gratis.</summary>
    public const int FreeUsers = 2;

    /// <summary>Conexiones que el Gratis mantiene.</summary>
    public const int FreeConnections = 1;

    /// <summary>Tablas que el Gratis edita por conexión.</summary>
    public const int FreeTables = 15;

    /// <summary>Días de historial que el Gratis guarda.</summary>
    public const int FreeAuditDays = 7;

    /// <summary>Puestos base del Pro cuando la clave no trae su número.</summary>
    public const int ProUsers = 25;

    /// <summary>Días de historial del Pro.</summary>
    public const int ProAuditDays = 365;

    /// <summary>Cuadros del plan Gratis.</summary>
    public const int FreeDashboards = 1;

    /// <summary>Cuadros del plan Pro.</summary>
    public const int ProDashboards = 5;

    /// <summary>Piezas de panel del plan Gratis.</summary>
    public const int FreeWidgets = 6;

    /// <summary>Piezas de panel del plan Pro.</summary>
    public const int ProWidgets = 20;

    /// <summary>Piezas de panel del plan Business.</summary>
    public const int BusinessWidgets = 50;

    /// <summary>El plan de una licencia y sus límites. <paramref name="licensedUsers"/> son los usuarios que trae
    /// la clave: si es positivo manda; si no, Pro se queda en <see cref="ProUsers"/> y Business sin tope.</summary>
    public static PlanLimits For(Plan plan, int? licensedUsers = null) => plan switch
    {
        Plan.Free => new(Plan.Free, 2, 1, FreeTables, 7, 1, FreeWidgets, 0),
        Plan.Pro => new(Plan.Pro, licensedUsers is > 0 ? licensedUsers : ProUsers,
            null, null, ProAuditDays, ProDashboards, ProWidgets, ProEmbedApps),
        _ => new(plan, licensedUsers is > 0 ? licensedUsers : null, null, null, null, null, BusinessWidgets),
    };

    /// <summary>El plan mínimo que hace falta para usar una capacidad, para decírselo al cliente cuando retenemos.</summary>
    public static Plan Requires(Feature feature) => feature switch
    {
        Feature.Sso => Plan.Business,
        Feature.Infrastructure => Plan.Business,
        _ => Plan.Pro,
    };

    /// <summary>Si el plan incluye una capacidad.</summary>
    public bool Has(Feature feature) => Plan >= Requires(feature);
}

/// <summary>
/// El alcance que el plan deja usar en una petición.
/// </summary>
public interface IPlanScope
{
    /// <summary>El alcance vigente.</summary>
    ValueTask<PlanAccess> CurrentAsync(CancellationToken ct);

    /// <summary>
    /// El alcance vigente teniendo en cuenta la conexión y las tablas que se quieren usar.
    /// </summary>
    /// <param name="connection">La conexión que el cambio quiere meter (o <c>null</c> si no añade conexiones).</param>
    /// <param name="tables">Las tablas que se eligen, en <c>Esquema.Tabla</c>.</param>
    /// <remarks>Por defecto devuelve <see cref="CurrentAsync"/>.</remarks>
    ValueTask<PlanAccess> SelectAllIfFitsAsync(string? connection, IReadOnlyCollection<string> tables, CancellationToken ct) =>
        CurrentAsync(ct);
}
