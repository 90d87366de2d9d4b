namespace Mantenedores.Core.Security;

/// <summary>
/// Almacén de perfiles y usuarios del escritorio local.
/// </summary>
/// <remarks>
/// No maneja contraseñas: cuando hay un backend de identidad delega la autenticación a ese servidor.
/// </remarks>
public interface ISecurityStore
{
    Task<IReadOnlyList<SecurityProfile>> ListProfilesAsync(CancellationToken ct);

    Task SaveProfileAsync(SecurityProfile profile, string user, CancellationToken ct);

    /// <summary>Borra un perfil. Los usuarios que lo usen quedan sin perfil y, por ende, sin acceso hasta reasignarlo.</summary>
    Task<bool> DeleteProfileAsync(string id, CancellationToken ct);

    /// <summary>
    /// Users whose profile was deleted still appear here, but have no access until a profile is
    /// reassigned.
    /// </summary>
    Task<IReadOnlyList<LocalUser>> ListUsersAsync(CancellationToken ct);

    /// <summary>
    /// Returns null when no user has that name.
    /// </summary>
    Task<LocalUser?> GetUserAsync(string username, CancellationToken ct);

    Task SaveUserAsync(LocalUser user, CancellationToken ct);

    /// <summary>Borra un usuario. No se puede borrar el activo: el escritorio necesita a alguien.</summary>
    Task<bool> DeleteUserAsync(string username, CancellationToken ct);
}
