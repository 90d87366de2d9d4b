namespace Mantenedores.Core.Security;

/// <summary>
/// Almacén en blanco: no hay perfiles, y por tanto nadie queda restringido
/// (<see cref="UserAccess.For"/> devuelve un acceso sin restricciones cuando no
/// se han definido perfiles). Es el valor por defecto y la manera de eliminar
/// la seguridad sin tocar nada. Guardar lanza <see cref="NotSupportedException"/>
/// y borrar no hace nada.
/// </summary>
public sealed class NoSecurityStore : ISecurityStore
{
    /// <summary>
    /// An empty list makes UserAccess.For return open, unrestricted access, so every user sees
    /// everything.
    /// </summary>
    public Task<IReadOnlyList<SecurityProfile>> ListProfilesAsync(CancellationToken ct)
        => Task.FromResult<IReadOnlyList<SecurityProfile>>(Array.Empty<SecurityProfile>());

    public Task SaveProfileAsync(SecurityProfile profile, string? user, CancellationToken ct)
        => throw new NotSupportedException("Este almacén no guarda perfiles.");

    /// <summary>
    /// Returns false because there is never a profile to delete; the same holds for users below.
    /// </summary>
    public Task<bool> DeleteProfileAsync(string id, CancellationToken ct)
        => Task.FromResult(false);

    public Task<IReadOnlyList<LocalUser>> ListUsersAsync(CancellationToken ct)
        => Task.FromResult<IReadOnlyList<LocalUser>>(Array.Empty<LocalUser>());

    /// <summary>
    /// Never finds a user, whatever the name.
    /// </summary>
    public Task<LocalUser?> GetUserAsync(string username, CancellationToken ct)
        => Task.FromResult<LocalUser?>(null);

    public Task SaveUserAsync(LocalUser user, CancellationToken ct)
        => throw new NotSupportedException("Este almacén no guarda usuarios.");

    public Task<bool> DeleteUserAsync(string username, CancellationToken ct)
        => Task.FromResult(false);
}
