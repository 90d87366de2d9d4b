using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Options;
using Mantenedores.Api.Auth;
using Mantenedores.Api.Embed;
using Mantenedores.Api.Endpoints;
using Mantenedores.Api.Infrastructure;
using Mantenedores.Api.Infrastructure.ProviderPlugins;
using Mantenedores.Api.Licensing;
using Mantenedores.Api.Mcp;
using Mantenedores.Api.Notifications;
using Mantenedores.Core.Audit;
using Mantenedores.Core.Connections;
using Mantenedores.Metadata;
using Mantenedores.Core.Providers;
using Mantenedores.Providers.MySql;
using Mantenedores.Providers.Postgres;
using Mantenedores.Providers.SqlServer;
using Mantenedores.Core.Dashboards;
using Mantenedores.Core.Embed;
using Mantenedores.Core.Licensing;
using Mantenedores.Core.Services;
using Mantenedores.Core.Notifications;
using Mantenedores.Core.Security;
using System.Threading.RateLimiting;

// Entrada de la aplicación y cableado de la inyección de dependencias.

// Modo «hash-password»: imprime el hash de la contraseña indicada y sale.
if (args is not null && args.Length == 2 && args[0] == "hash-password")
{
    // Runs before any host or configuration is built, so hashing needs no settings file. It needs
    // exactly two arguments; any other count falls through to starting the web server.
    Console.WriteLine(PasswordHasher.Hash(args[1]));
    return 0;
}

// Modo «license»: gestión de la licencia desde la consola.
if (args is not null && args.Length >= 1 && args[0] == "license")
{
    // With only "license" given, this yields an empty array, so LicenseCli.Run receives no
    // arguments rather than failing on the slice.
    var licenseArgs = args[1..];
    return LicenseCli.Run(licenseArgs, Console.Out, Console.Error);
}

// Modo «healthcheck»: sondeo local para el contenedor Docker (HEALTHCHECK) sin
// necesidad de curl/wget en la imagen. Sale 0 si el puerto responde, 1 si no.
if (args is not null && args.Length >= 1 && args[0] == "healthcheck")
{
    var rest = args[1..];
    // FirstOrDefault yields null when no extra argument follows "healthcheck", leaving HealthProbe
    // to pick its own default.
    return await HealthProbe.RunAsync(rest.FirstOrDefault());
}

var builder = WebApplication.CreateBuilder(args);

// Como servicio de Windows y como unidad systemd. Fuera de esos arranques son
// no-ops (docker, consola).
builder.Host.UseWindowsService();
builder.Host.UseSystemd();

// Resolución de la carpeta de datos (relativa a la raíz del contenido; «data» por defecto).
var dataDirectory = System.IO.Path.GetFullPath(
    builder.Configuration["Storage:DataDirectory"] ?? "data",
    builder.Environment.ContentRootPath);

// Detrás de un balanceador o reverse proxy: leer X-Forwarded-For/Proto/Host.
var hosting = builder.Configuration.GetSection(HostingOptions.Section).Get<HostingOptions>() ?? new HostingOptions();
HostingSetup.ConfigureForwardedHeaders(builder.Services, hosting);

// Opciones de la API
builder.Services.Configure<AuthOptions>(builder.Configuration.GetSection(AuthOptions.Section));
// The section is read twice. The eager copy is needed now by AddMantenedoresAuth and by
// BusinessFeatures, while Configure makes the same values available as IOptions<AuthOptions>.
var auth = builder.Configuration.GetSection(AuthOptions.Section).Get<AuthOptions>() ?? new AuthOptions();
builder.Services.AddSingleton<TokenService>();
builder.Services.AddMantenedoresAuth(auth);

// Almacenes de metadatos en la carpeta de datos.
MetadataSetup.AddMetadataStore(builder.Services, builder.Configuration, dataDirectory);

// Motores de base de datos: SQL Server (nativo), PostgreSQL y MySQL.
builder.Services.AddSingleton<IDatabaseProvider, SqlServerProvider>();
builder.Services.AddSingleton<IDatabaseProvider, PostgresProvider>();
builder.Services.AddSingleton<IDatabaseProvider, MySqlProvider>();

// Motores en plugin: el núcleo descubre DLLs de la carpeta de plugins y registra los
// proveedores que traen dentro.
var pluginsDirectory = builder.Configuration["Providers:PluginsDirectory"];
// A missing or empty setting means no plugins. A relative path is resolved against the content
// root, not the working directory.
var plugins = string.IsNullOrEmpty(pluginsDirectory)
    ? Array.Empty<LoadedPlugin>()
    : ProviderPluginLoader.Load(Path.GetFullPath(pluginsDirectory, builder.Environment.ContentRootPath));
foreach (var provider in plugins.SelectMany(p => p.Providers))
    builder.Services.AddSingleton(provider);
builder.Services.AddSingleton<ProviderRegistry>();

// Opciones del motor CRUD.
builder.Services.AddSingleton(builder.Configuration.GetSection("Crud").Get<CrudOptions>() ?? new CrudOptions());

// Resolución de secretos.
var secretResolver = new SecretResolver(
    builder.Configuration.GetSection(SecretOptions.Section).Get<SecretOptions>() ?? new SecretOptions());
builder.Services.AddSingleton(secretResolver);

// Caché compartida entre réplicas: opcional por configuración (Cache).
SharedCacheSetup.AddSharedCache(
    builder.Services,
    builder.Configuration.GetSection(CacheOptions.Section).Get<CacheOptions>() ?? new CacheOptions(),
    secretResolver);

// Avisos de cambio a las demás instancias: un fallo al notificar se registra en el log
// y nunca echa abajo la operación.
builder.Services.AddSingleton<ChangeStamps>(sp =>
{
    var log = sp.GetRequiredService<ILoggerFactory>().CreateLogger("Mantenedores.Sincronizacion");
    // GetService rather than GetRequiredService: ChangeStamps gets null when no IChangeStampStore
    // is registered, instead of startup failing.
    return new ChangeStamps(sp.GetService<IChangeStampStore>(),
        ex => log.LogWarning(ex, "No se pudo avisar un cambio a las demás instancias (el cambio sí se guardó)"));
});

// Sincronización entre réplicas: servicio propio del host que mira esos avisos.
builder.Services.AddSingleton<ChangeSyncOptions>(
    builder.Configuration.GetSection(MetadataOptions.Section).Get<ChangeSyncOptions>() ?? new ChangeSyncOptions());
builder.Services.AddHostedService<ChangeSyncService>();

// Seguridad, pool de conexiones y esquema (con refresco en segundo plano).
builder.Services.AddSingleton<SecurityService>();
builder.Services.AddSingleton(builder.Configuration.GetSection(PoolOptions.Section).Get<PoolOptions>() ?? new PoolOptions());
builder.Services.AddSingleton<SchemaService>();
builder.Services.AddSingleton(builder.Configuration.GetSection(SchemaRefreshOptions.Section).Get<SchemaRefreshOptions>() ?? new SchemaRefreshOptions());
builder.Services.AddHostedService<SchemaRefreshService>();

// Auditoría. Best-effort: si una escritura no se registra no echa abajo el cambio;
// se avisa por log.
var auditOptions = builder.Configuration.GetSection(AuditOptions.Section).Get<AuditOptions>() ?? new AuditOptions();
builder.Services.AddSingleton(auditOptions);
builder.Services.AddSingleton(sp =>
{
    var log = sp.GetRequiredService<ILoggerFactory>().CreateLogger("Mantenedores.Auditoria");
    return new AuditService(
        sp.GetRequiredService<IAuditStore>(), auditOptions,
        ex => log.LogError(ex, "No se pudo registrar un cambio en la auditoría (el cambio sí se guardó)"));
});
builder.Services.AddHostedService<AuditPurgeService>();

// Notificaciones SMTP de cambios (plan Empresa): servicio hospedado que también atiende
// como IChangeNotifier.
var notificationOptions = builder.Configuration.GetSection(NotificationOptions.Section).Get<NotificationOptions>() ?? new NotificationOptions();
builder.Services.AddSingleton(notificationOptions);
builder.Services.AddSingleton(sp => new SmtpChangeNotifier(
    notificationOptions,
    sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<SmtpChangeNotifier>>(),
    () => sp.GetRequiredService<LicenseService>().Current?.Limits.Has(Mantenedores.Core.Licensing.Feature.Notifications) == true));
// Both registrations resolve the one SmtpChangeNotifier singleton, so the hosted service and
// IChangeNotifier share its state. Registering the type directly for each would create separate
// instances.
builder.Services.AddSingleton<IChangeNotifier>(sp => sp.GetRequiredService<SmtpChangeNotifier>());
builder.Services.AddHostedService(sp => sp.GetRequiredService<SmtpChangeNotifier>());

builder.Services.AddSingleton<CrudService>();
builder.Services.AddSingleton<DashboardService>();
builder.Services.AddSingleton<OverrideCopier>();

// Enums en texto: sin esto, las columnas enum se serializan como entero.
builder.Services.ConfigureHttpJsonOptions(o =>
    o.SerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter()));

// Anti abuso: límites de peticiones.
var rateLimit = builder.Configuration.GetSection(RateLimitOptions.Section).Get<RateLimitOptions>() ?? new RateLimitOptions();
builder.Services.AddMantenedoresRateLimiting(rateLimit);

// MCP (Model Context Protocol).
var mcpOptions = builder.Configuration.GetSection(McpOptions.Section).Get<McpOptions>() ?? new McpOptions();
// mcpOptions is a snapshot for wiring at startup; this binding also exposes the section as
// IOptions<McpOptions>.
builder.Services.Configure<McpOptions>(builder.Configuration.GetSection(McpOptions.Section));
builder.Services.AddMantenedoresMcp(mcpOptions, rateLimit);

// Observabilidad: OpenTelemetry.
builder.Services.AddMantenedoresTelemetry(builder.Configuration.GetSection(TelemetryOptions.Section).Get<TelemetryOptions>() ?? new TelemetryOptions());

// Embed: valida los orígenes configurados y monta el servicio de las aplicaciones
// incrustadas.
var embedOrigins = EmbedSetup.Validate(builder.Configuration.GetSection(EmbedOptions.Section).Get<EmbedOptions>() ?? new EmbedOptions());
builder.Services.AddSingleton(sp => new EmbedAppService(
    sp.GetRequiredService<IEmbedAppStore>(), sp.GetRequiredService<SecurityService>(),
    sp.GetRequiredService<IDashboardStore>(), sp.GetRequiredService<LicenseService>(),
    sp.GetRequiredService<Microsoft.AspNetCore.DataProtection.IDataProtectionProvider>(), embedOrigins,
    sp.GetRequiredService<IServiceSettings>(),
    null));

// Licencia y planes. BusinessFeatures indica qué funciones del plan Empresa usa esta
// instalación según su configuración.
builder.Services.AddMemoryCache();
builder.Services.Configure<LicenseOptions>(builder.Configuration.GetSection("License"));
var businessInUse = LicenseService.BusinessFeatures(builder.Configuration, auth.Mode, plugins.Count);
builder.Services.AddSingleton(sp => new LicenseService(
    sp.GetRequiredService<IServiceSettings>(), sp.GetRequiredService<IConnectionStore>(), sp.GetRequiredService<ISecurityStore>(),
    sp.GetRequiredService<IOptions<AuthOptions>>(),
    sp.GetRequiredService<IOptions<LicenseOptions>>(), businessInUse, null));
// Forwards to the same LicenseService singleton, so plan checks and the startup log see one
// license state.
builder.Services.AddSingleton<IPlanScope>(sp => sp.GetRequiredService<LicenseService>());

// Errores unificados: log con correlación + ProblemDetails.
builder.Services.AddExceptionHandler<ErrorHandler>();
builder.Services.AddProblemDetails();
builder.Services.AddMantenedoresHealthChecks();

var app = builder.Build();

// Plugins cargados.
foreach (var plugin in plugins)
    app.Logger.LogInformation("Plugin {Plugin} cargado desde {Path}: motores {Engines}",
        plugin.Name, plugin.Path, string.Join(", ", plugin.Providers.Select(p => p.Engine)));

// Must run after Build and before the license is read below, because LicenseService reads
// settings, connections and security from these stores.
await MetadataSetup.InitializeMetadataAsync(app.Services, dataDirectory);

// Plan efectivo de la licencia al arrancar.
var licensePlan = await app.Services.GetRequiredService<LicenseService>().GetAsync(CancellationToken.None);
app.Logger.LogInformation("Plan {Plan} ({Source}){Org}",
    LicenseService.PlanName(licensePlan.Plan), licensePlan.Source,
    licensePlan.License is { } lic ? $": {lic.Organization}" : "");
if (licensePlan.LicenseError is { } licenseError)
    app.Logger.LogWarning("Licencia no válida: {Error}", licenseError);
// This only logs; requests are not blocked here.
if (licensePlan.RequiresBusiness.Count > 0)
    app.Logger.LogError("Esta instalación usa funciones del plan Empresa sin esa licencia: {Features}. La API responde 403 hasta activarla.",
        string.Join("; ", licensePlan.RequiresBusiness));

// Pipeline
// El orden es importante: el manejador de errores es el primero (envuelve el resto y
// captura también los fallos de autenticación).
app.UseExceptionHandler();
TelemetrySetup.UseSlowRequestLog(app);

// Detrás de proxy: leer X-Forwarded-*.
HostingSetup.UseHosting(app, hosting);

// Embed: quita el antiencuadre global y deja que cada ruta /embed lo ponga
// junto a su CSP.
EmbedSetup.UseFrameProtection(app);

app.UseStaticFiles();

// Challenge de Basic sólo en /odata/*; el resto de rutas conserva el 401 sin cabecera.
app.UseWhen(ctx => ctx.Request.Path.StartsWithSegments("/odata"), b =>
    b.Use(async (ctx, next) =>
    {
        // OnStarting fires just before headers are sent, after later middleware has set the final
        // status. Registered ahead of UseAuthentication, it also catches 401s produced by
        // authentication.
        ctx.Response.OnStarting(() =>
        {
            if (ctx.Response.StatusCode == StatusCodes.Status401Unauthorized)
                ctx.Response.Headers.WWWAuthenticate = "Basic realm=\"Celdo\", charset=\"UTF-8\"";
            return Task.CompletedTask;
        });
        await next();
    }));

// Authentication must come before the embed gate, the plan gate and authorization, which all rely
// on the resolved user.
app.UseAuthentication();

// Embed: guarda de sesiones, montada tras la autenticación y delante del alcance de plan.
app.UseEmbedSessionGate();

// The plan gate comes ahead of the rate limiter and authorization, so its check runs first.
app.UseMiddleware<PlanGateMiddleware>();
app.UseRateLimiter();
app.UseAuthorization();

// Endpoints
app.MapMantenedoresHealthChecks();
app.MapAuth();
app.MapConnections();
app.MapMeta();
app.MapData();
app.MapSecurity();
app.MapTokens();
app.MapAudit();
app.MapDashboards();
app.MapEmbed();
app.MapPublicDashboards();
app.MapOData();
app.MapMantenedoresMcp(mcpOptions);
app.MapLicense();

// Cualquier ruta bajo /api/ que no casó arriba es un endpoint inexistente: 404 (no el
// índice de la SPA).
app.Map("/api/{**rest}", () => Results.NotFound()).AllowAnonymous();

// Índice de la SPA.
app.MapSpaIndex();

await app.RunAsync();
// Reached after the host shuts down; the CLI modes above return their own codes.
return 0;

public partial class Program;
