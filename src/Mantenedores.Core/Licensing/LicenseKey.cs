using System.Text.Json;
using System.Text.Json.Serialization;
using Mantenedores.Core.Errors;

namespace Mantenedores.Core.Licensing;

/// <summary>Lo que dice una clave de Velnebex. Viaja en claro dentro de la clave (va firmada, no cifrada): una app
/// autohospedada tiene que poder leerla para saber qué plan tiene.</summary>
public sealed record LicenseInfo
{
    /// <summary>Identificador de la licencia (el de Lemon Squeezy). Es lo que se muestra de cara al cliente.</summary>
    public required string Id { get; init; }

    /// <summary>La organización a la que se emite.</summary>
    public required string Organization { get; init; }

    /// <summary>Pro o Business. Nunca Free: la clave vacía no es un Plan, es la ausencia de licencia.</summary>
    public required Plan Plan { get; init; }

    /// <summary>Usuarios comprados. <c>null</c> = sin número en la clave: manda el tope del Plan.</summary>
    public int? Users { get; init; }

    /// <summary>Email del comprador: va dentro de la clave porque, al ir firmada, lo autentica. Puede ser
    /// <c>null</c>.</summary>
    public string? Email { get; init; }

    /// <summary>Cuándo se emitió. UTC.</summary>
    public required DateTimeOffset IssuedAt { get; init; }

    /// <summary>Hasta cuándo vale. <c>null</c> = sin caducidad.</summary>
    public DateTimeOffset? ExpiresAt { get; init; }
}

/// <summary>
/// La clave de licencia de Velnebex: una cadena de texto que se usa con la app sin internet. Va firmada con una
/// clave privada; verificar usa las claves públicas de confianza.
/// </summary>
/// <remarks>
/// Formato: <c>VELNEBEX1.&lt;payload&gt;.&lt;firma&gt;</c>, dos bloques en base64 url-safe separados por punto. El
/// prefijo <c>VELNEBEX1</c> es el tipo del payload: si algún día cambia la forma de lo firmado, el prefijo deja de
/// reconocerse y la clave vieja deja de servir (en vez de interpretarse mal). Firmamos los bytes exactos del
/// payload y guardamos esos mismos bytes: verificar nunca pasa por reserializar nada.
/// </remarks>
public static class LicenseKey
{
    /// <summary>El tipo de clave. Ver "Formato" arriba antes de cambiarlo.</summary>
    public const string Prefix = "VELNEBEX1";

    /// <summary>Firma <paramref name="info"/> con la clave privada <paramref name="privateKey"/>.</summary>
    public static string Issue(LicenseInfo info, System.Security.Cryptography.ECDsa privateKey)
    {
        var payload = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(info, Json));
        // Signs the exact UTF-8 bytes that get embedded in the key, so Verify checks those same
        // bytes and JSON formatting never has to be reproduced.
        var signature = privateKey.SignData(payload, System.Security.Cryptography.HashAlgorithmName.SHA256);
        return $"{Prefix}.{Base64Url(payload)}.{Base64Url(signature)}";
    }

    /// <summary>
    /// Lee y verifica una clave. <paramref name="trusted"/> son las claves públicas que la dan por buena; basta
    /// con que una de ellas verifique la firma.
    /// </summary>
    public static LicenseInfo Verify(string key, IEnumerable<System.Security.Cryptography.ECDsa> trusted)
    {
        // A null key is treated as empty. Anything not splitting into exactly three parts, or with
        // another prefix, fails before any decoding.
        var parts = (key ?? "").Trim().Split('.');
        if (parts.Length != 3 || parts[0] != Prefix) throw Invalid("no tiene el formato de una licencia de Velnebex");

        byte[] payload, signature;
        try { payload = FromBase64Url(parts[1]); signature = FromBase64Url(parts[2]); }
        // Mal copiada: se dice como error de validación, no como fallo interno.
        catch (FormatException) { throw Invalid("no tiene el formato de una licencia de Velnebex"); }

        // The signature is checked before the payload is parsed, so unsigned JSON is never
        // deserialized. An empty trusted list rejects every key.
        if (!trusted.Any(k => k.VerifyData(payload, signature, System.Security.Cryptography.HashAlgorithmName.SHA256)))
            throw Invalid("la firma no es válida");

        // A payload of literal JSON null yields null and is reported as having no data.
        try { return JsonSerializer.Deserialize<LicenseInfo>(payload, Json) ?? throw Invalid("no tiene datos"); }
        catch (JsonException) { throw Invalid("no tiene datos válidos"); }
    }

    private static ValidationException Invalid(string why) =>
        new("license", $"La licencia no es válida: {why}.");

    /// <summary>
    /// Base64url without padding: the key then holds only letters, digits, '-' and '_', leaving '.'
    /// purely as the separator.
    /// </summary>
    private static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromBase64Url(string s)
    {
        var b = s.Replace('-', '+').Replace('_', '/');
        // Restores padding: length 6 gets (4 - 2) % 4 = 2 '=' to reach 8; length 8 gets none.
        // Length 5 gets 3 and is still rejected with the FormatException that Verify catches.
        return Convert.FromBase64String(b.PadRight(b.Length + (4 - b.Length % 4) % 4, '='));
    }

    // Nombres en camelCase (opciones Web). El plan se escribe como "pro"/"business".
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };
}
