namespace Mantenedores.Core.Providers;

/// <summary>Lo que el servidor declara sobre si mismo: producto, version y ajustes, con la version minima que se admite.</summary>
public sealed record ServerInfo(string Product, Version Version, Version MinimumVersion, IReadOnlyDictionary<string, string> Settings) {

    /// <summary>Si cumple lo minimo.</summary>
    public bool IsSupported => Version >= MinimumVersion;

    /// <summary>
    /// Version prints only the parts it was built with: new Version(16, 2) gives "16.2".
    /// </summary>
    public string Description => $"{Product} {Version}";
}
