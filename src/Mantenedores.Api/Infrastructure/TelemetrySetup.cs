using OpenTelemetry.Exporter;
using OpenTelemetry.Resources;
using OpenTelemetry.Metrics;
using OpenTelemetry.Trace;
using System.Security.Claims;

namespace Mantenedores.Api.Infrastructure;

/// <summary>Registro de la telemetría OpenTelemetry (ASP.NET Core + runtime); la exportación por OTLP se activa por
/// configuración. Las sentencias a BD salen por las fuentes propias de los drivers (<see cref="DriverSources"/>).</summary>
public static class TelemetrySetup
{
    /// <summary>
    /// Each name is registered both as a trace source and as a meter.
    /// </summary>
    private static readonly string[] DriverSources = ["Npgsql", "MySqlConnector"];

    /// <summary>Suscribe los exportadores OTLP. Sin <see cref="TelemetryOptions.OtlpEndpoint"/> no registra nada (cero
    /// coste); con él, forma los recursos, el trazado y las métricas hacia el destino.</summary>
    public static void AddMantenedoresTelemetry(this IServiceCollection services, TelemetryOptions o)
    {
        // The options are registered even with telemetry off, because UseSlowRequestLog resolves
        // them with GetRequiredService.
        services.AddSingleton(o);
        if (o.OtlpEndpoint.Length == 0) return;
        bool httpProtobuf = string.Equals(o.OtlpProtocol, "HttpProtobuf", StringComparison.OrdinalIgnoreCase);
        Action<OtlpExporterOptions> Exportador(string signal) => e =>
        {
            e.Protocol = httpProtobuf ? OtlpExportProtocol.HttpProtobuf : OtlpExportProtocol.Grpc;
            e.Endpoint = new Uri(httpProtobuf ? o.OtlpEndpoint.TrimEnd('/') + "/v1/" + signal : o.OtlpEndpoint);
            if (o.OtlpHeaders.Length > 0)
                e.Headers = o.OtlpHeaders;
        };
        services.AddOpenTelemetry()
            .ConfigureResource(r => r.AddService(o.ServiceName, serviceVersion: typeof(TelemetrySetup).Assembly.GetName().Version?.ToString()))
            .WithTracing(t => t.AddAspNetCoreInstrumentation(a => a.Filter = http => !http.Request.Path.StartsWithSegments(HealthCheckSetup.Path))
                .AddSource(DriverSources)
                .AddOtlpExporter(Exportador("traces")))
            .WithMetrics(m => m.AddAspNetCoreInstrumentation()
                .AddRuntimeInstrumentation()
                .AddMeter(DriverSources)
                .AddMeter("Microsoft.AspNetCore.RateLimiting")
                .AddOtlpExporter(Exportador("metrics")));
    }

    /// <summary>Registro Warning de las solicitudes lentas de /api: complementa a la telemetría cuando el dashboard
    /// acaba de abrirse.</summary>
    public static void UseSlowRequestLog(this WebApplication app)
    {
        // This throws unless AddMantenedoresTelemetry ran first.
        var o = app.Services.GetRequiredService<TelemetryOptions>();
        if (o.SlowRequestMilliseconds <= 0) return;
        var log = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Mantenedores.Lentas");
        // The time covers everything after this middleware in the pipeline, so its position
        // decides what is measured. Every request is timed, but only /api paths are logged.
        app.Use(async (http, next) =>
        {
            long inicio = System.Diagnostics.Stopwatch.GetTimestamp();
            await next();
            double ms = System.Diagnostics.Stopwatch.GetElapsedTime(inicio).TotalMilliseconds;
            if (ms >= o.SlowRequestMilliseconds && http.Request.Path.StartsWithSegments("/api"))
                log.LogWarning("Solicitud lenta: {Method} {Path} → {Status} en {Milliseconds:F0} ms (usuario {User})",
                    http.Request.Method, http.Request.Path.Value, http.Response.StatusCode, ms,
                    http.User.FindFirstValue(ClaimTypes.Name) ?? "-");
        });
    }
}
