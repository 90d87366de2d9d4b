using System.Net;
using Microsoft.AspNetCore.HttpOverrides;

namespace Mantenedores.Api.Infrastructure;

/// <summary>Publicación detrás de un balanceador o reverse proxy (sección <c>Hosting</c>).</summary>
public sealed class HostingOptions
{
    public const string Section = "Hosting";

    /// <summary>IPs de los proxies de confianza, además del loopback (p.ej. "10.0.0.5").</summary>
    public string[] KnownProxies { get; set; } = [];

    /// <summary>Redes de los proxies de confianza en notación CIDR (p.ej. "10.0.0.0/8").</summary>
    public string[] KnownNetworks { get; set; } = [];

    /// <summary>Prefijo bajo el que se publica la aplicación (p.ej. "/mantenedores"). Vacío = en la raíz.</summary>
    public string PathBase { get; set; } = "";
}

public static class HostingSetup
{
    /// <summary>Acepta X-Forwarded-For/Proto/Host sólo de los proxies configurados (y del loopback, que ASP.NET Core
    /// ya confía por omisión).</summary>
    public static void ConfigureForwardedHeaders(IServiceCollection services, HostingOptions options)
    {
        services.Configure<ForwardedHeadersOptions>(o =>
        {
            o.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto | ForwardedHeaders.XForwardedHost;
            foreach (var proxy in options.KnownProxies)
                o.KnownProxies.Add(IPAddress.Parse(proxy));
            foreach (var network in options.KnownNetworks)
                o.KnownIPNetworks.Add(System.Net.IPNetwork.Parse(network));
        });
    }

    /// <summary>Aplica las cabeceras reenviadas y el prefijo de publicación; el SPA y OData leen después
    /// <c>Request.PathBase</c>.</summary>
    public static void UseHosting(WebApplication app, HostingOptions options)
    {
        app.UseForwardedHeaders();
        if (options.PathBase.Trim('/').Length > 0)
        {
            app.UsePathBase("/" + options.PathBase.Trim('/'));
            // Con WebApplication el enrutado implícito va al principio del pipeline: tiene que ir
            // después de quitar el prefijo o las rutas con prefijo no casan.
            app.UseRouting();
        }
    }
}
