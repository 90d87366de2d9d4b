using System.Text.RegularExpressions;

using Mantenedores.Core.Errors;

namespace Mantenedores.Core.Connections;

/// <summary>
/// Turns references embedded in connection strings into real secrets: the metadata database stores only the reference,
/// and the value is resolved when the connection is opened, within <see cref="SecretOptions"/>.
/// </summary>
public sealed partial class SecretResolver
{
    /// <summary>
    /// Group 1 is the source and group 2 is the name, which runs up to the first '}'. An empty name
    /// never matches.
    /// </summary>
    [GeneratedRegex(@"\$\{(env|file):([^}]+)\}")]
    private static partial Regex Reference();

    private SecretOptions _options;

    public SecretResolver(SecretOptions options)
    {
        _options = options;
    }

    public SecretResolver() : this(new SecretOptions())
    { }

    /// <summary>
    /// Whether the text carries any reference, so not even every opening pays for the work of resolving it.
    /// </summary>
    public bool HasReferences(string text) => Reference().IsMatch(text);

    /// <summary>
    /// Resolves every reference in the text. A reference outside the allowed sources is a <see cref="ValidationException"/>.
    /// </summary>
    public string Resolve(string text) => Reference().Replace(
        text,
        m =>
        {
            // Surrounding spaces are ignored, so "${env: MNT_X }" reads MNT_X.
            var name = m.Groups[2].Value.Trim();
            return m.Groups[1].Value == "env" ? FromEnv(name) : FromFile(name);
        });

    private string FromEnv(string name)
    {
        // The comparison is ordinal and case-sensitive, so "mnt_x" fails the default "MNT_"
        // prefix.
        if (_options.EnvPrefix.Length > 0 && !name.StartsWith(_options.EnvPrefix, StringComparison.Ordinal))
        {
            throw new ValidationException("connectionString", $"la variable '{name}' no está permitida: debe empezar con '{_options.EnvPrefix}' (Secrets:EnvPrefix)");
        }

        // Only an unset variable fails here.
        return Environment.GetEnvironmentVariable(name) ?? throw new ValidationException("connectionString", $"la variable de entorno '{name}' no existe");
    }

    private string FromFile(string name)
    {
        if (_options.FilesDirectory.Length == 0)
        {
            throw new ValidationException("connectionString", "las referencias a archivos están desactivadas (Secrets:FilesDirectory)");
        }

        var directory = Path.GetFullPath(_options.FilesDirectory);
        // Path.Combine keeps a rooted name as it is, and GetFullPath collapses "..", so both kinds
        // of escape reach the check below.
        var path = Path.GetFullPath(Path.Combine(directory, name));

        // The appended separator stops a sibling such as "/run/secrets2/x" from passing as inside
        // "/run/secrets".
        if (!path.StartsWith(directory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new ValidationException("connectionString", $"el archivo '{name}' está fuera de {_options.FilesDirectory} (Secrets:FilesDirectory)");
        }

        if (!File.Exists(path))
        {
            throw new ValidationException("connectionString", $"el archivo de secreto '{name}' no existe en {_options.FilesDirectory}");
        }

        // Only trailing line breaks are stripped, so a final newline stays out of the connection
        // string while other whitespace remains part of the secret.
        return File.ReadAllText(path).TrimEnd('\r', '\n');
    }
}
