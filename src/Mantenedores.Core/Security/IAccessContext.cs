namespace Mantenedores.Core.Security;

/// <summary>
/// Devuelve el contexto de acceso de la invocación actual.
/// </summary>
public interface IAccessContext
{
    /// <summary>Acceso de la invocación en curso; denegado si no hay contexto vigente.</summary>
    ValueTask<UserAccess> CurrentAsync(CancellationToken ct);
}
