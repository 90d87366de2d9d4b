namespace Mantenedores.Core.Security;

/// <summary>Acceso sin restricciones: cada invocación ve y puede todo (sin autenticación configurada).</summary>
public sealed class UnrestrictedAccess : IAccessContext
{
    public ValueTask<UserAccess> CurrentAsync(CancellationToken ct) => ValueTask.FromResult(UserAccess.All);
}
