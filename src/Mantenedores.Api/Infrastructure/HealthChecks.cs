namespace Mantenedores.Api.Infrastructure;

/// <summary>Salud del API: <c>/api/health</c>, anónimo, con los health checks de ASP.NET Core.</summary>
public static class HealthCheckSetup
{
    public const string Path = "/api/health";

    public static IServiceCollection AddMantenedoresHealthChecks(this IServiceCollection services)
    {
        services.AddHealthChecks();
        return services;
    }

    /// <summary>Responde 200 «Healthy» mientras el proceso atiende; sin autenticación (la usan el contenedor y los balanceadores).</summary>
    public static void MapMantenedoresHealthChecks(this WebApplication app)
        => app.MapHealthChecks(Path).AllowAnonymous();
}

/// <summary>Modo «healthcheck» de la línea de comandos: sondea el <c>/api/health</c> local sin levantar el host.</summary>
public static class HealthProbe
{
    /// <summary>0 si el API responde sano, 1 si no. El argumento es un puerto o una URL completa; sin él, el puerto
    /// sale de ASPNETCORE_HTTP_PORTS o ASPNETCORE_URLS (8080 si no hay ninguno).</summary>
    public static async Task<int> RunAsync(string? arg)
    {
        var url = arg is { Length: > 0 } && !int.TryParse(arg, out _)
            ? arg
            : $"http://127.0.0.1:{(arg is { Length: > 0 } ? arg : DefaultPort())}{HealthCheckSetup.Path}";
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            using var response = await http.GetAsync(url);
            if (response.IsSuccessStatusCode) return 0;
            Console.Error.WriteLine($"{url}: {(int)response.StatusCode} {response.ReasonPhrase}");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"{url}: {ex.Message}");
        }
        return 1;
    }

    private static string DefaultPort()
    {
        // ASPNETCORE_HTTP_PORTS: "8080" o "8080;8081"; se toma el primero.
        var ports = Environment.GetEnvironmentVariable("ASPNETCORE_HTTP_PORTS");
        if (ports is { Length: > 0 })
            return ports.Split(';', ',')[0].Trim();
        // ASPNETCORE_URLS: "http://+:5000;https://+:5001"; el puerto de la primera http.
        var urls = Environment.GetEnvironmentVariable("ASPNETCORE_URLS");
        var first = urls?.Split(';').Select(u => u.Trim()).FirstOrDefault(u => u.StartsWith("http://", StringComparison.OrdinalIgnoreCase));
        if (first is not null)
        {
            var hostPort = first["http://".Length..].TrimEnd('/');
            var colon = hostPort.LastIndexOf(':');
            return colon >= 0 && !hostPort.EndsWith(']') ? hostPort[(colon + 1)..] : "80";
        }
        return "8080";
    }
}
