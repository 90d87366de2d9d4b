namespace Mantenedores.Core.Connections;

/// <summary>
/// How the connection strings' <c>${env:NAME}</c> and <c>${file:NAME}</c> references are resolved. Both sources are confined
/// by design: the environment variable must carry <see cref="EnvPrefix"/> (the operator decides which ones are consumable —
/// by default only those with the <c>MNT_</c> prefix) and the file, once joined to
/// <see cref="FilesDirectory"/>, must stay inside it. Anything else is a
/// <see cref="Errors.ValidationException">ValidationException</see>.
/// </summary>
public sealed class SecretOptions
{
    public const string Section = "Secrets";

    /// <summary>
    /// An empty prefix lifts the restriction, so any environment variable name is accepted.
    /// </summary>
    public string EnvPrefix
    {
        get;
        set;
    } = "MNT_";

    /// <summary>
    /// An empty value turns file references off entirely. A relative path is made absolute against
    /// the current directory.
    /// </summary>
    public string FilesDirectory
    {
        get;
        set;
    } = "/run/secrets";
}
