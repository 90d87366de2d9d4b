/*
 * Command-line license tool: Run sends the first argument to keygen, issue or show. keygen writes
 * an ECDSA P-256 key pair as PEM files. issue reads "--name value" options, builds a LicenseInfo
 * and has LicenseKey.Issue sign it with the private key. show verifies a key against
 * TrustedLicenseKeys.All and prints its signed fields. Exit codes are 0 on success, 1 for the
 * caught error types and 2 for wrong usage.
 */
using System.Globalization;
using Mantenedores.Core.Licensing;

namespace Mantenedores.Api.Licensing;

/// <summary>
/// Emitidor de licencias (<c>dotnet Mantenedores.Api.dll license …</c>), con llaves ECDSA: no es un
/// ejecutable aparte, así no hacen falta otra compilación ni la plataforma de publicación. Lo que hay
/// guardado es solo la PUBLICA (TrustedLicenseKeys); la PRIVADA se guarda fuera del repositorio.
/// </summary>
public static class LicenseCli
{
    /// <summary>Reparte: keygen / issue / show. Devuelve el código de salida.</summary>
    public static int Run(string[] args, TextWriter output, TextWriter error)
    {
        try
        {
            // The pattern needs a non-null first element. keygen and show take exactly one more
            // argument, and anything else falls to Usage; for example ["show"] returns 2. issue
            // gets every remaining argument, which may be none.
            return args is [{ } action, .. ] ? action switch
            {
                "keygen" when args.Length == 2 => KeyGen(args[1], output),
                "issue" => Issue(args[1..], output),
                "show" when args.Length == 2 => Show(args[1], output),
                _ => Usage(error),
            } : Usage(error);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or System.Security.Cryptography.CryptographicException or Core.Errors.ValidationException)
        {
            // Errores de uso se imprimen limpios, sin stack trace.
            error.WriteLine(ex is Core.Errors.ValidationException v ? string.Join(" ", v.Errors.Values) : ex.Message);
            // Only these four exception types become exit code 1; any other exception propagates
            // to the caller.
            return 1;
        }
    }

    private static int Usage(TextWriter error)
    {
        error.WriteLine("Uso: license keygen <carpeta> | license issue --key <privada.pem> --org <nombre> --plan pro|business [--users N] [--days N] [--email correo] | license show <clave>");
        return 2;
    }

    private static int KeyGen(string dir, TextWriter output)
    {
        Directory.CreateDirectory(dir);
        using var key = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        var priv = Path.Combine(dir, "velnebex-licencias-privada.pem");
        // The check runs before either file is written, so an existing private key also leaves the
        // public file untouched.
        if (File.Exists(priv))
            throw new IOException(priv + " ya existe: no se sobrescribe una llave.");
        File.WriteAllText(priv, key.ExportPkcs8PrivateKeyPem());
        if (!OperatingSystem.IsWindows())
        {
            // La privada firma todo: solo el dueño la lee y escribe.
            File.SetUnixFileMode(priv, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        var pub = Path.Combine(dir, "velnebex-licencias-publica.pem");
        var publicPem = key.ExportSubjectPublicKeyInfoPem();
        File.WriteAllText(pub, publicPem);
        output.WriteLine("Llave privada: " + priv + " (guárdela fuera del repositorio; quien la tenga emite licencias).");
        output.WriteLine("Llave pública, para TrustedLicenseKeys:");
        output.WriteLine(publicPem);
        return 0;
    }

    private static int Issue(string[] args, TextWriter output)
    {
        var o = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Arguments are read as pairs, and an option left without a value is not stored. For
        // example, "--plan pro --org" stores only plan, so Need("org") then throws. Names ignore
        // case, and a repeated option keeps its last value.
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            if (!args[i].StartsWith("--", StringComparison.Ordinal))
                throw new ArgumentException("Opción inesperada: " + args[i]);
            o[args[i][2..]] = args[i + 1];
        }
        // Values are trimmed, so a whitespace-only value counts as missing.
        string Need(string name) =>
            o.TryGetValue(name, out var v) && v.Trim().Length > 0 ? v.Trim() : throw new ArgumentException($"Falta --{name}.");
        int? Int(string name)
        {
            if (!o.TryGetValue(name, out var v)) return null;
            // NumberStyles.None rejects signs, spaces and separators, so "-3", "+3" and "0" all
            // throw, as does a value that overflows int.
            return int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n > 0
                ? n : throw new ArgumentException($"--{name} debe ser un número mayor que 0.");
        }
        var plan = Need("plan").ToLowerInvariant() switch
        {
            "pro" => Plan.Pro,
            "business" or "empresa" => Plan.Business,
            _ => throw new ArgumentException($"Plan inválido: {Need("plan")} (use pro o business)."),
        };
        // No curve is passed here; the key parameters come from the imported PEM.
        using var key = System.Security.Cryptography.ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(Need("key")).AsSpan());
        // Both timestamps derive from one instant, so "--days 30" expires exactly 30 days after
        // IssuedAt. Without --days, ExpiresAt stays null.
        var issuedAt = DateTimeOffset.UtcNow;
        var info = new LicenseInfo
        {
            Id = Guid.NewGuid().ToString("N")[..12],
            Organization = Need("org"),
            Plan = plan,
            Users = Int("users"),
            Email = o.GetValueOrDefault("email"),
            IssuedAt = issuedAt,
            ExpiresAt = Int("days") is { } d ? issuedAt.AddDays(d) : null,
        };
        output.WriteLine(LicenseKey.Issue(info, key));
        return 0;
    }

    private static int Show(string key, TextWriter output)
    {
        // Verification runs against the trusted public keys, so a key signed by any other private
        // key is rejected before anything is printed.
        var info = LicenseKey.Verify(key, TrustedLicenseKeys.All); // muestra lo firmado: rechaza una falsificada
        output.WriteLine($"Organización: {info.Organization}");
        output.WriteLine($"Plan: {LicenseService.PlanName(info.Plan)}");
        output.WriteLine($"Usuarios: {info.Users?.ToString(CultureInfo.InvariantCulture) ?? "los del plan"}");
        output.WriteLine($"Emitida: {info.IssuedAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)} · Vence: {info.ExpiresAt?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "no vence"}");
        output.WriteLine($"Id: {info.Id}");
        return 0;
    }
}
