/*
 * Maps the endpoints for sharing dashboards by link: an admin toggle for the public-dashboards
 * setting, owner-side publish and unpublish, and an anonymous read by token. Every anonymous read
 * goes through OpenAsync. It checks the license and the setting, finds the dashboard by token,
 * works out the owner's roles and installs the owner's access on the request. Widget data is then
 * computed under that access and cached in memory for 60 seconds.
 */
using System.Security.Claims;
using Mantenedores.Api.Auth;
using Mantenedores.Api.Licensing;
using Mantenedores.Core.Errors;
using Mantenedores.Core.Licensing;
using Mantenedores.Core.Query;
using Mantenedores.Core.Dashboards;
using Mantenedores.Core.Security;
using Microsoft.Extensions.Caching.Memory;

namespace Mantenedores.Api.Embed;

/// <summary>
/// Dashboards públicos (compartir por enlace) + la config de encaje del admin.
///
/// El apagado real está en el setting de encaje de dashboards públicos (lo
/// habilita un administrador en Seguridad → Aplicaciones): si está apagado o
/// el plan no incluye Embed, el enlace NO sirve aunque el dueño lo haya
/// publicado.
///
/// Seguridad del lado lectura: el servidor resuelve el acceso SIEMPRE desde
/// el dueño del dashboard (no desde el cliente), con los roles CONGELADOS al
/// publicar; en modo Local se re-leen los roles vigentes del dueño y un dueño
/// desactivado invalida el enlace.
///
/// Caché 60s por token + widget + rango: la 1.ª visita computa; las
/// siguientes se sirven desde la caché.
/// </summary>
public static class PublicDashboardEndpoints
{
    /// <summary>Setting de app de encaje: dashboards públicos habilitados.</summary>
    public const string SettingName = "embed.public-dashboards";

    public static void MapPublicDashboards(this IEndpointRouteBuilder app)
    {
        // --- CRUD autenticado (Embed, ManageSecurity por permisos)
        app.MapGet("/api/embed/settings", async (EmbedAppService apps, CancellationToken ct) =>
            new EmbedSettings(await apps.PublicDashboardsAsync(ct)))
            .RequireAuthorization();
        app.MapPut("/api/embed/settings", async (EmbedSettings body, EmbedAppService apps, CancellationToken ct) =>
        {
            // The response echoes the requested value instead of reading the setting back.
            await apps.SetPublicDashboardsAsync(body.PublicDashboards, ct);
            return new EmbedSettings(body.PublicDashboards);
        }).RequireAuthorization(Permissions.Policy(Permissions.ManageSecurity));

        // Checkbox "Público" del dashboard
        app.MapPost("/api/dashboards/{id}/public",
            async (string id, ClaimsPrincipal user, DashboardService dashboards,
                EmbedAppService apps, LicenseService license, CancellationToken ct) =>
            {
                // The license check runs before the setting check, so a plan without Embed fails
                // here whatever the setting says.
                await license.RequireAsync(Feature.Embed, ct);
                if (!await apps.PublicDashboardsAsync(ct))
                    throw new OperationNotAllowedException(
                        "Los dashboards públicos están apagados: un administrador los habilita en Seguridad → Aplicaciones.");
                // The publisher's current roles are stored with the publication. When auth is not
                // in Local mode, the anonymous read uses these frozen roles.
                return await dashboards.SetPublicAsync(
                    id, true, Permissions.Roles(user), ct);
            }).RequireAuthorization();
        // Unpublishing is not gated here by license or setting, and it passes an empty role list.
        // A link can therefore be withdrawn after Embed has been switched off.
        app.MapDelete("/api/dashboards/{id}/public",
            (string id, DashboardService dashboards, CancellationToken ct) =>
                dashboards.SetPublicAsync(id, false, Array.Empty<string>(), ct))
            .RequireAuthorization();

        // --- Lectura ANÓNIMA del dashboard público
        var pub = app.MapGroup("/api/public/dashboards").AllowAnonymous();
        pub.MapGet("/{token}", async (string token, HttpContext http, CancellationToken ct) =>
        {
            // OpenAsync throws NotFound for every failed gate, so an unknown or disabled token
            // never reaches the response below.
            var (dash, plan) = await OpenAsync(http, token, ct);
            return new PublicDashboard(dash.Name, dash.Description, dash.Widgets,
                plan == Plan.Business);
        });

        pub.MapPost("/{token}/widgets/{widget}/data",
            async (string token, string widget, DataRequest? body,
                HttpContext http, DashboardService dashboards, IMemoryCache cache, CancellationToken ct) =>
            {
                // OpenAsync runs before the cache lookup. A disabled feature, an unpublished link
                // or an inactive owner therefore fails even while a cached result still exists.
                var (dash, _) = await OpenAsync(http, token, ct);
                // Clave de caché PROPIA (token, no slug: dos dashboards
                // pueden llamarse igual).
                var key = ("public-widget", token, widget, body?.From, body?.To, dash.UpdatedAt);
                // A cached null counts as a miss and is recomputed.
                if (cache.TryGetValue(key, out AggregateResult? cached) && cached is not null)
                    return cached;
                var r = await dashboards.PublicWidgetDataAsync(dash, widget, body?.From, body?.To, ct);
                cache.Set(key, r, CacheFor);
                return r;
            });
    }

    private static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(60);

    /// <summary>Auth + gates por token: dash + plan listos para armar la vista.</summary>
    private static async Task<(Dashboard Dash, Plan Plan)> OpenAsync(
        HttpContext http, string token, CancellationToken ct)
    {
        var sp = http.RequestServices;
        var plan = await sp.GetRequiredService<LicenseService>().GetAsync(ct);
        // One exception serves every failure: feature off, unknown token and inactive owner.
        // Callers therefore cannot tell which case applied.
        var notFound = new NotFoundException("Este enlace no existe o ya no está publicado.");
        if (!plan.Limits.Has(Feature.Embed) ||
            !await sp.GetRequiredService<EmbedAppService>().PublicDashboardsAsync(ct))
            throw notFound; // función apagada: como si no existiera
        var dash = await sp.GetRequiredService<DashboardService>().FindPublicAsync(token, ct)
            ?? throw notFound;
        // Frescura REAL (anti-share-on-login): el enlace valida en cada
        // hit contra quien lo publicó: si el dueño se desactiva, el enlace
        // cae sin redeploy. En Oidc el dueño no es usuario de esta
        // plataforma → se usan los roles congelados al publicar.
        var auth = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<AuthOptions>>().Value;
        // The null-forgiving operator relies on FindPublicAsync returning only dashboards that
        // have Public set.
        var roles = dash.Public!.Roles;
        // In Local mode the owner's live state replaces the frozen roles. A deactivated owner
        // makes the link fail, and role changes apply on the next hit.
        if (auth.Mode == AuthMode.Local)
        {
            var users = sp.GetRequiredService<TokenService>();
            if (!await users.IsActiveAsync(dash.Owner, ct)) throw notFound;
            roles = users.RolesOf(dash.Owner);
        }
        var access = await sp.GetRequiredService<SecurityService>()
            .AccessForAsync(dash.Owner, roles, ClaimsMapper.IsAdmin(roles, auth.AdminRoles), ct);
        // The owner's access is attached to this HttpContext. Widget data computed later in the
        // same request is therefore gated by it, not by the anonymous caller.
        HttpAccessContext.Use(http, access); // gates = los del DUEÑO
        return (dash, plan.Plan);
    }

    public sealed record EmbedSettings(bool PublicDashboards);
    public sealed record PublicDashboard(
        string Name,
        string? Description,
        IReadOnlyList<DashboardWidget> Widgets,
        bool Seal);
    public sealed record DataRequest(string? From, string? To);
}
