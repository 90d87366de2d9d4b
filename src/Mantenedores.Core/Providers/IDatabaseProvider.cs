using System.Data.Common;
using Mantenedores.Core.Errors;
using Mantenedores.Core.Schema;

namespace Mantenedores.Core.Providers;

/// <summary>
/// Todo lo específico de un motor vive detrás de esta interfaz.
/// </summary>
public interface IDatabaseProvider
{
    /// <summary>
    /// This is the registry key. Two providers whose engine names differ only in case count as the
    /// same engine.
    /// </summary>
    DatabaseEngine Engine { get; }
    ISqlDialect Dialect { get; }
    ISchemaProvider Schema { get; }

    DbConnection CreateConnection(string connectionString);

    DbErrorInfo ClassifyError(DbException exception);

    /// <summary>
    /// Texto que se muestra del motor. Por omisión su nombre.
    /// </summary>
    string DisplayName => Engine.Name;

    /// <summary>Ejemplo de cadena de conexión para el editor de conexiones. Null si el motor no tiene uno que mostrar.</summary>
    string? ExampleConnectionString => null;

    /// <summary>
    /// Aplica las opciones de pooling propias del driver sobre la cadena de
    /// conexión. Por omisión la deja igual.
    /// </summary>
    string ApplyPool(string connectionString, PoolOptions pool) => connectionString;

    /// <summary>
    /// Inicialización por sesión, sobre la conexión recién abierta. Por
    /// omisión no hace nada.
    /// </summary>
    Task InitializeSessionAsync(DbConnection connection, CancellationToken ct) => Task.CompletedTask;

    Task<ServerInfo> GetServerInfoAsync(DbConnection connection, CancellationToken ct);
}

public sealed class ProviderRegistry
{
    /// <summary>
    /// Lookups use DatabaseEngine equality, so they ignore case.
    /// </summary>
    private readonly Dictionary<DatabaseEngine, IDatabaseProvider> _providers;

    public ProviderRegistry(IEnumerable<IDatabaseProvider> providers)
    {
        _providers = new Dictionary<DatabaseEngine, IDatabaseProvider>();

        foreach (var provider in providers)
        {
            // A duplicate engine makes the whole registry fail at construction. The message names
            // both provider types.
            if (!_providers.TryAdd(provider.Engine, provider))
                throw new InvalidOperationException(
                    $"Dos proveedores dicen ser el motor '{provider.Engine}': " +
                    $"{_providers[provider.Engine].GetType().FullName} y {provider.GetType().FullName}.");
        }
    }

    /// <summary>Todos los proveedores registrados, en el orden de registro.</summary>
    public IReadOnlyList<IDatabaseProvider> All => [.. _providers.Values];

    /// <summary>True si hay un proveedor registrado para el motor dado.</summary>
    public bool Has(DatabaseEngine engine) => _providers.ContainsKey(engine);

    /// <summary>
    /// Throws for an engine with no provider, including default(DatabaseEngine). Call Has first to
    /// avoid the exception.
    /// </summary>
    public IDatabaseProvider Get(DatabaseEngine engine)
        => _providers.TryGetValue(engine, out var provider)
            ? provider
            : throw new NotSupportedException($"Motor no soportado: {engine}");
}
