using System.Security.Cryptography;

namespace Mantenedores.Core.Licensing;

/// <summary>
/// Llaves PÚBLICAS con las que la app verifica una licencia. Son PÚBLICAS: verificar no otorga
/// nada. La privada que firma los certificados no vive en este repo.
///
/// Rotación sin romper licencias ya emitidas: se agrega la llave nueva, se firman los certificados
/// nuevos con ella, y recién cuando ya no quede ninguna licencia cercana a su vencimiento se quita
/// la vieja. En esa ventana cualquiera de las dos sirve.
/// </summary>
public static class TrustedLicenseKeys
{
    // Cambiarla desactiva todas las licencias emitidas hasta que se les entregue un certificado nuevo.
    private const string Velnebex2026 = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEPA/N9cAd92m4ysxZlnU5YJVluF0x
        mTtz3clQPCJT2rWAzwZI7TvhubReqzugQ8Mah1GAYYWsytz9Q24cn7QCBg==
        -----END PUBLIC KEY-----
        """;

    /// <summary>
    /// The list itself is the lock, because AddForTests can append while another thread reads All.
    /// </summary>
    private static readonly List<ECDsa> Keys = [Load(Velnebex2026)];

    public static IReadOnlyList<ECDsa> All
    {
        // Hands out a copy taken under the lock, so callers can iterate it while keys are being
        // added.
        get { lock (Keys) return [.. Keys]; }
    }

    /// <summary>Para tests: agrega una llave propia para firmar certificados de prueba.</summary>
    internal static void AddForTests(ECDsa key)
    {
        lock (Keys) Keys.Add(key);
    }

    /// <summary>
    /// This runs in the static initializer, so a malformed PEM throws TypeInitializationException
    /// on first use of the class.
    /// </summary>
    private static ECDsa Load(string pem)
    {
        var k = ECDsa.Create();
        k.ImportFromPem(pem);
        return k;
    }
}
