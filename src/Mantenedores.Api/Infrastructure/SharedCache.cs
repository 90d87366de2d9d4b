using Mantenedores.Core.Connections;
using Mantenedores.Core.Schema;
using Mantenedores.Core.Services;
using StackExchange.Redis;

namespace Mantenedores.Api.Infrastructure;

/// <summary>Caché compartida entre réplicas (sección <c>Cache</c>). Sin proveedor cada instancia cachea sólo en memoria.</summary>
public sealed class CacheOptions
{
    public const string Section = "Cache";

    /// <summary>"Redis" (también sirve Valkey) o vacío = sin caché compartida.</summary>
    public string Provider { get; set; } = "";

    /// <summary>Cadena de conexión de StackExchange.Redis (p.ej. "redis:6379,password=..."); admite referencias
    /// <c>${env:...}</c> / <c>${file:...}</c> que resuelve <see cref="SecretResolver"/>.</summary>
    public string ConnectionString { get; set; } = "";
}

public static class SharedCacheSetup
{
    /// <summary>Con Redis registra la conexión, la caché de schemas y el contador de los límites de peticiones; sin
    /// proveedor no registra nada (quedan <see cref="NoSchemaCache"/> y la ventana en memoria).</summary>
    public static void AddSharedCache(IServiceCollection services, CacheOptions options, SecretResolver secrets)
    {
        if (!string.Equals(options.Provider, "Redis", StringComparison.OrdinalIgnoreCase)) return;
        var connectionString = secrets.Resolve(options.ConnectionString);
        services.AddSingleton<IConnectionMultiplexer>(_ =>
        {
            var config = ConfigurationOptions.Parse(connectionString);
            // Sin Redis al arrancar el API arranca igual y se reconecta solo; mientras tanto la caché falla a "sin dato".
            config.AbortOnConnectFail = false;
            return ConnectionMultiplexer.Connect(config);
        });
        services.AddSingleton<ISchemaCache, RedisSchemaCache>();
        services.AddSingleton<IRateCounter, RedisRateCounter>();
    }
}

/// <summary>Schemas leídos guardados en Redis bajo <see cref="SchemaCacheKeys"/>: una réplica que arranca no vuelve a
/// leer el catálogo que otra ya leyó. Un fallo de Redis cuenta como caché vacía.</summary>
public sealed class RedisSchemaCache(IConnectionMultiplexer redis, ILogger<RedisSchemaCache> log) : ISchemaCache
{
    public async Task<DatabaseSchema?> GetAsync(string key, CancellationToken ct)
    {
        try
        {
            var value = await redis.GetDatabase().StringGetAsync(key).WaitAsync(ct);
            return value.HasValue ? SchemaJson.Deserialize((byte[])value!) : null;
        }
        catch (Exception ex) when (ex is RedisException or TimeoutException)
        {
            log.LogWarning(ex, "No se pudo leer el schema {Key} de la caché compartida", key);
            return null;
        }
    }

    public async Task SetAsync(string key, DatabaseSchema schema, CancellationToken ct)
    {
        try { await redis.GetDatabase().StringSetAsync(key, SchemaJson.Serialize(schema)).WaitAsync(ct); }
        catch (Exception ex) when (ex is RedisException or TimeoutException)
        {
            log.LogWarning(ex, "No se pudo guardar el schema {Key} en la caché compartida", key);
        }
    }

    public async Task RemoveAsync(string key, CancellationToken ct)
    {
        try { await redis.GetDatabase().KeyDeleteAsync(key).WaitAsync(ct); }
        catch (Exception ex) when (ex is RedisException or TimeoutException)
        {
            log.LogWarning(ex, "No se pudo quitar el schema {Key} de la caché compartida", key);
        }
    }
}

/// <summary>Contador de ventana fija en Redis (INCRBY + expiración de la ventana). Null si Redis no responde: el
/// limitador vuelve entonces a la ventana en memoria de la instancia.</summary>
public sealed class RedisRateCounter(IConnectionMultiplexer redis) : IRateCounter
{
    public async ValueTask<long?> IncrementAsync(string key, int by, TimeSpan window, CancellationToken ct)
    {
        if (!redis.IsConnected) return null;
        try
        {
            var tx = redis.GetDatabase().CreateTransaction();
            var total = tx.StringIncrementAsync(key, by);
            // La clave lleva el número de ventana: basta con que caduque cuando la ventana termina.
            _ = tx.KeyExpireAsync(key, window);
            await tx.ExecuteAsync().WaitAsync(ct);
            return await total;
        }
        catch (Exception ex) when (ex is RedisException or TimeoutException)
        {
            return null;
        }
    }
}
