/*
 * Exercises the API host's operational behaviour end to end: the per-user heavy and login rate
 * limits, trust of forwarded headers under a path base, slow-request warnings, the Redis-backed
 * schema cache and shared rate counter, and loading provider assemblies from a plugins folder.
 * Tests that inspect logs attach a LogCollector through WithLog as an extra logger provider, so
 * every logger the host creates also writes into the collector. StartLoggedAsync builds a host
 * from the given settings, forces its startup and returns the collected text. RedisHost builds a
 * bare service provider holding only the shared cache, so two calls behave as two separate hosts
 * that share nothing but the Redis server.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Claims;
using System.Threading.RateLimiting;
using Mantenedores.Api.Infrastructure;
using Mantenedores.Api.Infrastructure.ProviderPlugins;
using Mantenedores.Api.Mcp;
using Mantenedores.Core.Connections;
using Mantenedores.Core.Providers;
using Mantenedores.Core.Schema;
using Mantenedores.Core.Services;
using Mantenedores.Providers.Postgres;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Mantenedores.Tests.Api;

public sealed class OperationsTests
{
    /// <summary>Guarda lo que el programa escribe en el log.</summary>
    private sealed class LogCollector : ILoggerProvider
    {
        public readonly ConcurrentQueue<(string Category, LogLevel Level, string Message)> Entries = new();
        public ILogger CreateLogger(string category) => new Logger(this, category);
        public void Dispose() { }
        /// <summary>
        /// Joins only the messages, one per line, and drops category and level; a test that needs
        /// those reads Entries instead.
        /// </summary>
        public string Text => string.Join("\n", Entries.Select(e => e.Message));

        private sealed class Logger(LogCollector owner, string category) : ILogger
        {
            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
            public bool IsEnabled(LogLevel level) => true;
            /// <summary>
            /// The message is formatted at once with the caller's formatter and exception, so the
            /// entry holds the final text rather than the state object.
            /// </summary>
            public void Log<TState>(LogLevel level, EventId id, TState state, Exception? ex, Func<TState, Exception?, string> format)
                => owner.Entries.Enqueue((category, level, format(state, ex)));
        }
    }

    /// <summary>
    /// WithWebHostBuilder returns a derived factory, so the collector is attached only to hosts
    /// built through the returned factory.
    /// </summary>
    private static WebApplicationFactory<Program> WithLog(ApiApp app, LogCollector log) =>
        app.WithWebHostBuilder(b => b.ConfigureServices(s => s.AddSingleton<ILoggerProvider>(log)));

    /// <summary>Arranca con un ajuste del plan Empresa y devuelve el log del arranque.</summary>
    private static async Task<string> StartLoggedAsync(Dictionary<string, string?> settings)
    {
        var log = new LogCollector();
        await using var app = new ApiApp(settings);
        // Creating a client forces the host to build and run its startup code; the client itself
        // is discarded because only the startup log matters.
        WithLog(app, log).CreateClient();
        return log.Text;
    }

    [Fact]
    public async Task Exports_past_the_heavy_limit_get_429_with_retry_after_per_user_and_the_mcp_sample_quota_is_its_own()
    {
        await using var db = await TestDatabase.CreateAsync("Postgres",
            "CREATE TABLE clientes (id int PRIMARY KEY, nombre text); INSERT INTO clientes VALUES (1, 'Ana');");
        // With HeavyPermits set to 2, the third export in the same window is refused, and a second
        // admin-role user is configured so that per-user counting can be checked.
        await using var app = new ApiApp(new()
        {
            ["RateLimit:HeavyPermits"] = "2",
            ["Mcp:Enabled"] = "true",
            ["Auth:Users:1:Username"] = "eva",
            ["Auth:Users:1:PasswordHash"] = Mantenedores.Api.Auth.PasswordHasher.Hash("Clave-de-eva1"),
            ["Auth:Users:1:Roles:0"] = "admin",
        });
        var admin = await app.LoginAsync();
        await ApiApp.AddConnectionAsync(admin, db);
        var url = $"/api/data/demo/{db.Schema}/clientes/export?format=csv";
        // These two exports use up the admin's heavy quota.
        for (int i = 0; i < 2; i++)
            Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync(url)).StatusCode);
        var limited = await admin.GetAsync(url);
        Assert.Equal(HttpStatusCode.TooManyRequests, limited.StatusCode);
        // The 429 must carry a Retry-After delta between 1 and 60 seconds.
        Assert.InRange(limited.Headers.RetryAfter!.Delta!.Value.TotalSeconds, 1, 60);
        // «heavy» cuenta por usuario: otra persona sigue teniendo cupo.
        var eva = await app.LoginAsync("eva", "Clave-de-eva1");
        Assert.Equal(HttpStatusCode.OK, (await eva.GetAsync(url)).StatusCode);

        // La cuota de muestras MCP tiene los valores de «heavy» pero su propio conteo.
        var mcp = app.Services.GetRequiredService<McpSampleLimiter>().Limiter;
        // A request context is built by hand with the admin's name claim; the first two acquires
        // succeed even though the admin already spent its HTTP heavy quota, and the third fails at
        // the same limit of 2.
        var http = new DefaultHttpContext
        {
            RequestServices = app.Services,
            User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, "admin")], "Bearer")),
        };
        Assert.True((await mcp.AcquireAsync(http)).IsAcquired);
        Assert.True((await mcp.AcquireAsync(http)).IsAcquired);
        Assert.False((await mcp.AcquireAsync(http)).IsAcquired);
    }

    /// <summary>
    /// Each case sets one trust entry: an exact proxy address equal to the connection's, a network
    /// that contains it, or a different proxy address; only the first two cases may apply the
    /// forwarded values.
    /// </summary>
    [Theory]
    [InlineData("KnownProxies:0", "10.0.0.5", true)]
    [InlineData("KnownNetworks:0", "10.0.0.0/8", true)]
    [InlineData("KnownProxies:0", "10.0.0.6", false)]
    public async Task Forwarded_headers_count_only_from_a_trusted_proxy_and_the_path_base_prefixes_routes(
        string setting, string value, bool trusted)
    {
        await using var app = new ApiApp(new() { ["Hosting:PathBase"] = "/mnt/", ["Hosting:" + setting] = value });
        // Server.SendAsync sends one request through the in-memory server and lets the test set
        // the connection's remote address, which an HttpClient cannot do.
        var ctx = await app.Server.SendAsync(c =>
        {
            c.Connection.RemoteIpAddress = IPAddress.Parse("10.0.0.5");
            c.Request.Method = "GET";
            c.Request.Path = "/mnt/tablas";
            c.Request.Headers["X-Forwarded-For"] = "203.0.113.7";
            c.Request.Headers["X-Forwarded-Proto"] = "https";
            c.Request.Headers["X-Forwarded-Host"] = "datos.ejemplo.cl";
        });
        // When the proxy is not trusted, the scheme, host and remote address all keep the test
        // server's own values, so none of the three forwarded headers is applied.
        Assert.Equal(trusted ? "https" : "http", ctx.Request.Scheme);
        Assert.Equal(trusted ? "datos.ejemplo.cl" : "localhost", ctx.Request.Host.Host);
        Assert.Equal(trusted ? "203.0.113.7" : "10.0.0.5", ctx.Connection.RemoteIpAddress!.ToString());
        // The HTML page served under the path base must carry the configured base href, trailing
        // slash included.
        Assert.Contains("<base href=\"/mnt/\"", await new StreamReader(ctx.Response.Body).ReadToEndAsync());
        // The health endpoint answers under the prefix as well, showing that API routes also sit
        // beneath the path base.
        Assert.Equal("Healthy", await app.CreateClient().GetStringAsync("/mnt/api/health"));
    }

    [Fact]
    public async Task A_request_slower_than_the_threshold_is_logged_as_a_warning()
    {
        var log = new LogCollector();
        // The 10 ms threshold lies far below the cost of password hashing at login, so that
        // request is always flagged.
        await using var app = new ApiApp(new() { ["Telemetry:SlowRequestMilliseconds"] = "10" });
        // El login calcula el hash de la contraseña (210 000 vueltas de PBKDF2): pasa de 10 ms.
        await ApiApp.LoginAsync(WithLog(app, log));
        // The warning uses the Mantenedores.Lentas category, and only the prefix with method, path
        // and status is checked because the elapsed time at the end varies.
        Assert.Contains(log.Entries, e => e is { Category: "Mantenedores.Lentas", Level: LogLevel.Warning }
            && e.Message.StartsWith("Solicitud lenta: POST /api/auth/login → 200 en "));
    }

    /// <summary>
    /// Registers only logging and the shared cache; the connection string is passed unexpanded
    /// together with a SecretResolver, and each call builds an independent provider.
    /// </summary>
    private static ServiceProvider RedisHost(string connectionString)
    {
        var services = new ServiceCollection().AddLogging();
        SharedCacheSetup.AddSharedCache(services, new CacheOptions { Provider = "Redis", ConnectionString = connectionString },
            new SecretResolver());
        return services.BuildServiceProvider();
    }

    [Fact]
    public async Task Redis_cache_setting_starts_gated_and_serves_a_schema_saved_by_one_host_to_another()
    {
        // A host started with the Redis provider must announce the shared cache in its startup
        // log, naming the setting that enabled it.
        var log = await StartLoggedAsync(new()
            { ["Cache:Provider"] = "Redis", ["Cache:ConnectionString"] = "${env:MNT_TEST_REDIS}" });
        Assert.Contains("caché compartida en Redis (Cache:Provider=Redis)", log);

        await using var db = await TestDatabase.CreateAsync("Postgres", "CREATE TABLE clientes (id int PRIMARY KEY, nombre text);");
        var pg = new PostgresProvider();
        DatabaseSchema schema;
        // The schema is read straight from the Postgres provider, not through the API, so that
        // only the cache round trip is under test.
        await using (var c = pg.CreateConnection(db.ConnectionString))
        {
            await c.OpenAsync();
            schema = await pg.Schema.ReadAsync(c, [db.Schema], default);
        }
        await using var a = RedisHost("${env:MNT_TEST_REDIS}");
        await using var b = RedisHost("${env:MNT_TEST_REDIS}");
        // The key includes the test database's name, so runs against different test databases do
        // not collide in Redis.
        var key = "mnt-test:" + db.Name;
        await a.GetRequiredService<ISchemaCache>().SetAsync(key, schema, default);
        var read = await b.GetRequiredService<ISchemaCache>().GetAsync(key, default);
        // An equal hash and the same ordered column names show that the schema survives the trip
        // from one provider to the other.
        Assert.Equal(schema.Hash, read!.Hash);
        Assert.Equal(["id", "nombre"], read.FindTable(db.Schema, "clientes")!.Columns.Select(c => c.Name));
        // A removal made through one host is seen by the other, which now reads null.
        await b.GetRequiredService<ISchemaCache>().RemoveAsync(key, default);
        Assert.Null(await a.GetRequiredService<ISchemaCache>().GetAsync(key, default));
    }

    [Fact]
    public async Task Two_hosts_share_the_login_window_in_redis_and_each_keeps_its_own_when_redis_is_down()
    {
        // Ventana de una hora: las tres peticiones no cruzan de un bloque al siguiente.
        var options = new FixedWindowRateLimiterOptions { PermitLimit = 2, Window = TimeSpan.FromHours(1), QueueLimit = 0 };
        // A fresh GUID in the key keeps counts left in Redis by earlier runs out of this window.
        var key = "ratelimit:login:" + Guid.NewGuid().ToString("N");
        await using var a = RedisHost("${env:MNT_TEST_REDIS}");
        await using var b = RedisHost("${env:MNT_TEST_REDIS}");
        using var la = new SharedWindowLimiter(a.GetRequiredService<IRateCounter>(), key, options);
        using var lb = new SharedWindowLimiter(b.GetRequiredService<IRateCounter>(), key, options);
        // One permit taken on each host followed by a refusal on the third request proves that
        // both limiters count against the same Redis key.
        Assert.True((await la.AcquireAsync()).IsAcquired);
        Assert.True((await lb.AcquireAsync()).IsAcquired);
        var refused = await la.AcquireAsync();
        Assert.False(refused.IsAcquired);
        // The refusal reports the time left until the window resets, which must lie within the
        // one-hour window.
        Assert.True(refused.TryGetMetadata(MetadataName.RetryAfter, out var wait));
        Assert.InRange(wait, TimeSpan.FromMilliseconds(1), TimeSpan.FromHours(1));

        // Redis caído (puerto equivocado): cada host cuenta en su propia ventana en memoria.
        await using var downA = RedisHost("127.0.0.1:1,connectTimeout=300");
        // Port 1 with a 300 ms connect timeout makes the counter fail quickly; the same key and
        // options are reused so that any Redis state could not explain the result.
        await using var downB = RedisHost("127.0.0.1:1,connectTimeout=300");
        using var da = new SharedWindowLimiter(downA.GetRequiredService<IRateCounter>(), key, options);
        using var db = new SharedWindowLimiter(downB.GetRequiredService<IRateCounter>(), key, options);
        Assert.True((await da.AcquireAsync()).IsAcquired);
        Assert.True((await da.AcquireAsync()).IsAcquired);
        // One host is refused on its third acquire by its local limit of 2, yet the other host
        // still grants a permit, so the fallback windows are not shared.
        Assert.False((await da.AcquireAsync()).IsAcquired);
        Assert.True((await db.AcquireAsync()).IsAcquired);
    }

    /// <summary>Un motor en plugin hecho aquí mismo: un ensamblado nuevo con un IDatabaseProvider «Prueba».</summary>
    private static string EmitPlugin(string dir)
    {
        // PersistedAssemblyBuilder produces an assembly that can be saved to disk, with the core
        // library as its base reference.
        var ab = new PersistedAssemblyBuilder(new AssemblyName("Mnt.Plugin.Prueba"), typeof(object).Assembly);
        // The type derives from object and implements IDatabaseProvider, so every abstract
        // interface member needs a body below before CreateType can succeed.
        var tb = ab.DefineDynamicModule("Mnt.Plugin.Prueba").DefineType("Mnt.Plugin.Prueba.PruebaProvider",
            TypeAttributes.Public | TypeAttributes.Sealed, typeof(object), [typeof(IDatabaseProvider)]);
        tb.DefineDefaultConstructor(MethodAttributes.Public);
        // Properties appear here as accessor methods, which is why the engine property is matched
        // by the name get_Engine.
        foreach (var m in typeof(IDatabaseProvider).GetMethods().Where(m => m.IsAbstract))
        {
            // Public, Virtual, Final and NewSlot make each method a sealed implementation, and
            // DefineMethodOverride below binds it to the interface member explicitly.
            var impl = tb.DefineMethod(m.Name, MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.Final
                | MethodAttributes.HideBySig | MethodAttributes.NewSlot, m.ReturnType, [.. m.GetParameters().Select(p => p.ParameterType)]);
            var il = impl.GetILGenerator();
            // Only the engine getter works, returning a new DatabaseEngine named Prueba; it is the
            // only member the test later calls.
            if (m.Name == "get_Engine")
            {
                il.Emit(OpCodes.Ldstr, "Prueba");
                il.Emit(OpCodes.Newobj, typeof(DatabaseEngine).GetConstructor([typeof(string)])!);
                il.Emit(OpCodes.Ret);
            }
            else
            {
                // Every other member throws NotSupportedException when called.
                il.Emit(OpCodes.Newobj, typeof(NotSupportedException).GetConstructor(Type.EmptyTypes)!);
                il.Emit(OpCodes.Throw);
            }
            tb.DefineMethodOverride(impl, m);
        }
        // CreateType completes the type before the assembly is saved.
        tb.CreateType();
        var path = Path.Combine(dir, "Mnt.Plugin.Prueba.dll");
        // The full path is returned so it can be compared with the path the loader reports.
        ab.Save(path);
        return path;
    }

    [Fact]
    public async Task Plugins_folder_loads_new_provider_assemblies_and_the_start_logs_them_gated()
    {
        // The unique temporary folder and everything copied into it are deleted in the finally
        // block.
        var dir = Directory.CreateTempSubdirectory("mnt-plugins-").FullName;
        try
        {
            // Copias de lo que la aplicación ya trae (un motor nativo y su driver) y una DLL nativa: no son plugins.
            foreach (var dll in new[] { "Mantenedores.Providers.Postgres.dll", "Npgsql.dll" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, dll), Path.Combine(dir, dll));
            // This file is only four bytes long and is too short to be a loadable assembly, so the
            // loader has to skip it without throwing.
            File.WriteAllBytes(Path.Combine(dir, "nativa.dll"), [0x4D, 0x5A, 0, 0]);
            var path = EmitPlugin(dir);

            // Single shows that the copies of the bundled provider and its driver are not reported
            // as plugins; only the emitted assembly is.
            var plugin = Assert.Single(ProviderPluginLoader.Load(dir));
            Assert.Equal(("Mnt.Plugin.Prueba", path), (plugin.Name, plugin.Path));
            Assert.Equal("Prueba", Assert.Single(plugin.Providers).Engine.Name);
            // A folder that does not exist yields an empty result, not an error.
            Assert.Empty(ProviderPluginLoader.Load(Path.Combine(dir, "no-existe")));

            // A host pointed at the same folder must log each plugin with its path and engine
            // names, plus the gated feature line that names the setting.
            var log = await StartLoggedAsync(new() { ["Providers:PluginsDirectory"] = dir });
            Assert.Contains($"Plugin Mnt.Plugin.Prueba cargado desde {path}: motores Prueba", log);
            Assert.Contains("motores como plugins (Providers:PluginsDirectory)", log);
        }
        finally { Directory.Delete(dir, true); }
    }
}
