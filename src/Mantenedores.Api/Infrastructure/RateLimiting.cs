using System.Globalization;
using System.Threading.RateLimiting;

namespace Mantenedores.Api.Infrastructure;

/// <summary>Límites de peticiones (sección <c>RateLimit</c>): ventana fija por política.</summary>
public sealed class RateLimitOptions
{
    public const string Section = "RateLimit";

    /// <summary>Intentos de inicio de sesión por IP de cliente en cada ventana.</summary>
    public int LoginPermits { get; set; } = 10;
    public int LoginWindowSeconds { get; set; } = 60;

    /// <summary>Operaciones pesadas (exportar, importar, consultas) por usuario en cada ventana.</summary>
    public int HeavyPermits { get; set; } = 30;
    public int HeavyWindowSeconds { get; set; } = 60;
}

/// <summary>
/// Políticas «login» (por IP) y «heavy» (por usuario). Con un <see cref="IRateCounter"/> registrado
/// el conteo se comparte entre instancias (<see cref="SharedWindowLimiter"/>); sin él, cada
/// instancia cuenta en memoria. Al pasarse se responde 429 con Retry-After.
/// </summary>
public static class RateLimiting
{
    public const string Login = "login";
    public const string Heavy = "heavy";

    public static void AddMantenedoresRateLimiting(this IServiceCollection services, RateLimitOptions o)
    {
        services.AddRateLimiter(r =>
        {
            r.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            r.OnRejected = (ctx, _) =>
            {
                if (ctx.Lease.TryGetMetadata(MetadataName.RetryAfter, out var wait))
                    ctx.HttpContext.Response.Headers.RetryAfter =
                        ((int)Math.Ceiling(wait.TotalSeconds)).ToString(CultureInfo.InvariantCulture);
                return ValueTask.CompletedTask;
            };
            r.AddPolicy(Login, http => Partition(http, Login + ":" + ClientIp(http), o.LoginPermits, o.LoginWindowSeconds));
            r.AddPolicy(Heavy, http => HeavyPartition(http, Heavy, o));
        });
    }

    /// <summary>Un limitador propio con los valores de «heavy», por usuario, que no comparte la
    /// cuota con la política «heavy» de los endpoints.</summary>
    public static PartitionedRateLimiter<HttpContext> HeavyLimiter(RateLimitOptions o)
        => PartitionedRateLimiter.Create<HttpContext, string>(http => HeavyPartition(http, Heavy + "-limiter", o));

    private static RateLimitPartition<string> HeavyPartition(HttpContext http, string policy, RateLimitOptions o)
    {
        // Anonymous callers are counted by client IP.
        var who = http.User.Identity is { IsAuthenticated: true, Name: { Length: > 0 } name } ? "u:" + name : "ip:" + ClientIp(http);
        return Partition(http, policy + ":" + who, o.HeavyPermits, o.HeavyWindowSeconds);
    }

    private static RateLimitPartition<string> Partition(HttpContext http, string key, int permits, int windowSeconds)
    {
        var counter = http.RequestServices.GetService<IRateCounter>();
        return RateLimitPartition.Get(key, k =>
        {
            var options = new FixedWindowRateLimiterOptions
            {
                PermitLimit = permits,
                Window = TimeSpan.FromSeconds(windowSeconds),
                QueueLimit = 0,
                AutoReplenishment = true,
            };
            return counter is null ? new FixedWindowRateLimiter(options) : new SharedWindowLimiter(counter, "ratelimit:" + k, options);
        });
    }

    /// <summary>Tras UseForwardedHeaders es la IP del cliente real.</summary>
    private static string ClientIp(HttpContext http) => http.Connection.RemoteIpAddress?.ToString() ?? "";
}
