using System.Security.Cryptography;
using System.Text;

namespace Mantenedores.Core.Security;

/// <summary>
/// Token de API persistido. Solo se guarda el HASH: el secreto en claro se muestra
/// una unica vez al crearlo y no se puede recuperar.
/// </summary>
public sealed record AccessToken
{
    /// <summary>Prefijo visible del secreto ("mnt_") para que el cliente lo identifique.</summary>
    public const string SecretPrefix = "mnt_";

    /// <summary>Identificador interno del token.</summary>
    public required string Id { get; init; }

    /// <summary>Nombre personalizado que identifica el token.</summary>
    public required string Name { get; init; }

    /// <summary>Usuario dueño del token.</summary>
    public required string Owner { get; init; }

    /// <summary>Roles que el token puede ejercer (por tokenizacion).</summary>
    public IReadOnlyList<string> Roles { get; init; } = [];

    /// <summary>Primeros caracteres del secreto, solo para identificarlo en la UI.</summary>
    public required string Prefix { get; init; }

    /// <summary>Hash (SHA-256 hex) del secreto completo.</summary>
    public required string Hash { get; init; }

    /// <summary>Fecha de creacion.</summary>
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>Fecha de expiracion; nulo si no expira.</summary>
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>Ultima fecha de uso conocida.</summary>
    public DateTimeOffset? LastUsedAt { get; init; }

    /// <summary>
    /// Genera un secreto nuevo y devuelve el token completo ("mnt_" + bytes aleatorios).
    /// </summary>
    public static string NewSecret()
    {
        // 32 bytes (256 bits) come from the cryptographic generator. Clients must present the
        // whole returned string, prefix included, because HashOf is applied to it exactly as
        // given.
        var bytes = RandomNumberGenerator.GetBytes(32);
        // 32 bytes encode to 44 Base64 characters with one '=' of padding. Trimming it and
        // swapping '+' and '/' gives a 43-character URL-safe body, or 47 characters with "mnt_".
        return SecretPrefix + Convert.ToBase64String(bytes)
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>SHA-256 en hex del secreto. El hash compara con lo que guarda el almacen.</summary>
    public static string HashOf(string secret) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret)))
            .ToLowerInvariant();
}
