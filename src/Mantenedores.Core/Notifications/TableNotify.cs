using Mantenedores.Core.Audit;

namespace Mantenedores.Core.Notifications;

/// <summary>
/// Configuración de notificaciones por correo para una tabla.
/// </summary>
public sealed record TableNotify
{
    public required IReadOnlyList<string> Emails { get; init; }
    /// <summary>
    /// A set, so each operation counts once.
    /// </summary>
    public required IReadOnlySet<AuditOperation> On { get; init; }
    /// <summary>
    /// True unless set otherwise.
    /// </summary>
    public bool IncludeValues { get; init; } = true;

    /// <summary>Sin avisos: ningún correo y ninguna operación.</summary>
    public static readonly TableNotify None = new() { Emails = [], On = new HashSet<AuditOperation>() };
}
