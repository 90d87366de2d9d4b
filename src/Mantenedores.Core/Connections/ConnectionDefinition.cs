using System.Collections.ObjectModel;

using Mantenedores.Core.Providers;

namespace Mantenedores.Core.Connections;

/// <summary>
/// A connection row in the metadata database: its engine, its connection string and the <see cref="Schemas"/> it exposes.
/// </summary>
public sealed record ConnectionDefinition
{
    public required string Id
    {
        get;
        init;
    }

    public required string Name
    {
        get;
        init;
    }

    public required DatabaseEngine Engine
    {
        get;
        init;
    }

    /// <summary>
    /// May hold ${env:NAME} or ${file:NAME} references, which SecretResolver fills in when the
    /// connection is opened.
    /// </summary>
    public required string ConnectionString
    {
        get;
        init;
    }

    /// <summary>
    /// Defaults to the single schema "web" when the initializer does not set one.
    /// </summary>
    public IReadOnlyList<string> Schemas
    {
        get;
        init;
    } = new ReadOnlyCollection<string>(["web"]);

    public bool AllowSamples
    {
        get;
        init;
    }
}
