using Mantenedores.Api.Embed;

namespace Mantenedores.Api.Infrastructure;

/// <summary>Embebido en otras aplicaciones (sección <c>Embed</c>).</summary>
public sealed class EmbedOptions
{
    public const string Section = "Embed";

    /// <summary>Sitios que pueden mostrar las páginas embebidas en un iframe, p. ej. https://portal.empresa.com.</summary>
    public List<string> AllowedOrigins { get; set; } = new();
}

/// <summary>Orígenes permitidos para embeber y la protección contra el encuadre de las páginas.</summary>
public static class EmbedSetup
{
    private const string Prefix = "Embed:AllowedOrigins: ";

    /// <summary>
    /// Los orígenes normalizados (esquema + host [+ puerto], sin ruta ni barra final), sin repetir y
    /// sin las entradas en blanco. Uno que no sea un origen http(s) lanza
    /// <see cref="InvalidOperationException"/> con el prefijo «Embed:AllowedOrigins: ».
    /// </summary>
    public static IReadOnlyList<string> Validate(EmbedOptions options)
    {
        var origins = new List<string>();
        foreach (var raw in options.AllowedOrigins)
        {
            var value = (raw ?? "").Trim();
            if (value.Length == 0) continue;
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
                || uri.UserInfo.Length > 0 || uri.AbsolutePath != "/" || uri.Query.Length > 0 || uri.Fragment.Length > 0)
                throw new InvalidOperationException(
                    $"{Prefix}'{value}' no es un origen válido. Use esquema y dominio, con puerto si hace falta y sin ruta, p. ej. https://portal.empresa.com.");
            var origin = uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped);
            if (!origins.Contains(origin, StringComparer.Ordinal)) origins.Add(origin);
        }
        return origins;
    }

    /// <summary>
    /// Ninguna página del API se deja encuadrar (X-Frame-Options DENY y CSP frame-ancestors 'none'),
    /// salvo las rutas de embebido (<c>/embed</c> y <c>/api/embed</c>): esas llevan un CSP
    /// frame-ancestors con los orígenes de <see cref="EmbedAppService.AllowedOriginsAsync"/>.
    /// </summary>
    public static void UseFrameProtection(this IApplicationBuilder app)
    {
        app.Use(async (ctx, next) =>
        {
            var headers = ctx.Response.Headers;
            if (ctx.Request.Path.StartsWithSegments("/embed") || ctx.Request.Path.StartsWithSegments("/api/embed"))
            {
                var origins = await ctx.RequestServices.GetRequiredService<EmbedAppService>().AllowedOriginsAsync(ctx.RequestAborted);
                headers.ContentSecurityPolicy = "frame-ancestors " + (origins.Count == 0 ? "'none'" : string.Join(' ', origins));
            }
            else
            {
                headers.XFrameOptions = "DENY";
                headers.ContentSecurityPolicy = "frame-ancestors 'none'";
            }
            await next();
        });
    }
}
