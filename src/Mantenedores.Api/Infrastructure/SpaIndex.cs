using System.Net;

namespace Mantenedores.Api.Infrastructure;

/// <summary>Sirve el SPA: las rutas sin endpoint devuelven el index con la marca base ajustada al PathBase real, para
/// que el SPA de Angular resuelva sus rutas sin adivinar el prefijo desde el navegador.</summary>
public static class SpaIndex
{
    private const string DefaultBase = "<base href=\"/\" />";

    public static void MapSpaIndex(this WebApplication app)
    {
        var file = app.Environment.WebRootFileProvider.GetFileInfo("index.html");
        app.MapFallback(async ctx =>
        {
            if (!file.Exists)
            {
                ctx.Response.StatusCode = StatusCodes.Status404NotFound;
                await ctx.Response.WriteAsync("Frontend no compilado: copie frontend/dist en wwwroot.");
                return;
            }
            string html = await ReadAsync(file);
            // The base href must end in "/" for relative URLs to resolve under the prefix. "/app"
            // and "/app/" both give "/app/", and no PathBase gives "/".
            string pathBase = ctx.Request.PathBase.HasValue ? ctx.Request.PathBase.Value!.TrimEnd('/') + "/" : "/";
            ctx.Response.ContentType = "text/html; charset=utf-8";
            // The page depends on the request's PathBase, so the browser must revalidate instead
            // of reusing a copy.
            ctx.Response.Headers.CacheControl = "no-cache";
            // Only an exact match of DefaultBase is replaced. Any other spacing leaves the base at
            // "/".
            await ctx.Response.WriteAsync(html.Replace(DefaultBase, $"<base href=\"{WebUtility.HtmlEncode(pathBase)}\" />"));
        }).AllowAnonymous();
    }

    private static async Task<string> ReadAsync(Microsoft.Extensions.FileProviders.IFileInfo file)
    {
        await using var stream = file.CreateReadStream();
        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync();
    }
}
