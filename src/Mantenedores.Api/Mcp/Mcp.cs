/*
 * Hosts an MCP server inside the API when the options enable it. AddMantenedoresMcp runs during
 * service setup and registers the HTTP context accessor, a shared sampling limiter and the MCP
 * server with its tool JSON settings. MapMantenedoresMcp then exposes the endpoint behind the
 * table-configuration permission. Both methods check the same Enabled flag, so pass them the same
 * options.
 */
namespace Mantenedores.Api.Mcp
{
    using System.Security.Claims;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Serialization.Metadata;
    using System.Threading.RateLimiting;
    using Mantenedores.Api.Auth;
    using Mantenedores.Api.Infrastructure;
    using Mantenedores.Core;
    using Mantenedores.Metadata;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.RateLimiting;
    using Microsoft.Extensions.Caching.Memory;
    using Microsoft.Extensions.DependencyInjection;
    using ModelContextProtocol.Server;
    using OpenTelemetry.Trace;

    /// <summary>
    /// Servidor MCP integrado. Auth = JWT del API.
    /// </summary>
    public static class McpSetup
    {
        public const string Path = "/api/mcp";

        /// <summary>
        /// Sent to every client as ServerInstructions, so this text steers the order in which an
        /// assistant calls the tools. Renaming a tool means updating this text as well.
        /// </summary>
        private const string Instructions = "Celdo: genera pantallas CRUD a partir del esquema de una base de datos. Usted ayuda a " +
                "configurarlas. Flujo sugerido: list_connections → list_tables → get_table → suggest_settings (reglas " +
                "sin IA) → sample_rows si la conexión lo permite → preview_settings hasta que no haya errores → " +
                "propose_settings con un motivo claro. No puede guardar ajustes: sus propuestas quedan pendientes " +
                "hasta que una persona las acepte en Configurar. Revise list_proposals para no repetirlas. Un " +
                "ajuste reemplaza al actual de la tabla entero: parta siempre de currentSettings. Dashboards: pruebe " +
                "cada tarjeta con preview_widget y cree el dashboard con create_dashboard; queda privado del " +
                "usuario, que lo revisa y decide si lo comparte. Mire list_dashboards para no pasar el tope del plan.";

        public static void AddMantenedoresMcp(
            this IServiceCollection services,
            McpOptions o,
            Api.Infrastructure.RateLimitOptions limits)
        {
            // When disabled, the method returns before registering anything, so no MCP services
            // exist.
            if (!o.Enabled) return;
            services.AddHttpContextAccessor();
            // This is a singleton, so every sampling call in the process draws on the same
            // partitioned limiter and its counters.
            services.AddSingleton(new McpSampleLimiter(RateLimiting.HeavyLimiter(limits)));
            var jsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
            {
                TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
                // Los enums viajan como nombre, no como entero: "Sumarizacion: 2"
                // no dice nada y "sumarizacion=count" es lo que el walkthrough documenta.
                Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
            };

            // The server name, version and instructions configured here reach clients during the
            // MCP handshake.
            services.AddMcpServer(s =>
                {
                    s.ServerInfo = new ModelContextProtocol.Protocol.Implementation
                    {
                        Name = "celdo",
                        Version = typeof(McpSetup).Assembly.GetName().Version?.ToString() ?? "1.0",
                    };
                    s.ServerInstructions = Instructions;
                })
                .WithHttpTransport(t =>
                {
                    // Stateless: cada POST es autocontenido, no necesita sesiones pegajosas
                    // a una réplica (rolling updates).
                    t.Stateless = true;
                })
                .WithTools<McpTools>(jsonOptions);
        }

        /// <summary>
        /// The endpoint goes through the normal authorization pipeline. Only tokens that satisfy
        /// the ConfigureTables policy reach the tools.
        /// </summary>
        public static void MapMantenedoresMcp(this WebApplication app, McpOptions o)
        {
            if (!o.Enabled) return;
            // Modo integrado: el mismo JWT que todo lo demás.
            app.MapMcp(Path).RequireAuthorization(Permissions.Policy(Permissions.ConfigureTables));
        }
    }

    /// <summary>Cuota propia para las herramientas MCP que muestrean filas.</summary>
    public sealed class McpSampleLimiter
    {
        /// <summary>
        /// Holds the limiter built from the heavy-request settings for the sampling tools to
        /// acquire permits from.
        /// </summary>
        public McpSampleLimiter(PartitionedRateLimiter<HttpContext> limiter) { Limiter = limiter; }
        public PartitionedRateLimiter<HttpContext> Limiter { get; }
    }
}
