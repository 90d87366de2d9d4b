using System.Security.Cryptography;

namespace Mantenedores.Api.Auth;

/// <summary>
/// Hash de contraseñas para el modo Local.
///
/// Formato 'pbkdf2$&lt;iters&gt;$&lt;salt-b64&gt;$&lt;key-b64&gt;': PBKDF2 con
/// SHA256, 210.000 iteraciones, sal aleatoria de 16 bytes y clave de 32 bytes.
/// </summary>
public static class PasswordHasher
{
    /// <summary>
    /// Each hash stores its own iteration count. Changing this value affects only new hashes, and
    /// older ones still verify.
    /// </summary>
    private const int Iterations = 210_000;

    public static string Hash(string password)
    {
        // A fresh salt means the same password gives a different string on every call.
        var salt = RandomNumberGenerator.GetBytes(16);
        var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
        return $"pbkdf2${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(key)}";
    }

    public static bool Verify(string password, string stored)
    {
        var parts = stored.Split('$');
        // A string with the wrong shape is a mismatch and returns false, not an exception.
        if (parts.Length != 4 || parts[0] != "pbkdf2" || !int.TryParse(parts[1], out var iterations))
            return false;

        var salt = Convert.FromBase64String(parts[2]);
        var expected = Convert.FromBase64String(parts[3]);
        // The derived length follows the stored key, so a key of any length is compared at its own
        // size.
        var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, expected.Length);

        // Comparación en tiempo constante.
        return CryptographicOperations.FixedTimeEquals(key, expected);
    }
}
