namespace Mantenedores.Core.Security;

/// <summary>
/// Usuario local del modo standalone (appsetting Auth:Mode = "Local").
/// Se autentica contra la base de seguridad; en modo Remote los usuarios los
/// gestiona el SSO central y este modelo no se usa.
/// </summary>
public sealed record LocalUser
{
    /// <summary>
    /// Required only forces this to be set at initialization. Nothing here checks its format or
    /// uniqueness.
    /// </summary>
    public required string Username { get; init; }
    public string? DisplayName { get; init; }

    /// <summary>Hash PBKDF2-SHA256 ("pbkdf2-sha256$iters$salt64$hash64"). Calculado por PasswordHasher.</summary>
    public required string PasswordHash { get; init; }

    /// <summary>Los inactivos no inician sesion (baja logica sin borrar el historial).</summary>
    public bool Active { get; init; } = true;
}
