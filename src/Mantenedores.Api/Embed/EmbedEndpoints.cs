using System.Security.Claims;
using System.Text.RegularExpressions;
using Mantenedores.Api.Auth;
using Mantenedores.Api.Infrastructure;

namespace Mantenedores.Api.Embed;

/// <summary>
/// The session endpoint catches this and answers 401, with the message as the problem detail that
/// the caller sees.
/// </summary>
public sealed class EmbedTokenException(string message) : Exception(message);

/// <summary>Application-bound embedding. Creation/administration is protected by
/// <c>ManageSecurity</c>; the <c>session</c> endpoint is open and protected via rate limit.</summary>
public static partial class EmbedEndpoints
{
    /// <summary>Pages/reads an embedded session may consume (CS + analysis + dashboards reads + catalog reads). No DML, no identity/state-changing.</summary>
    [System.Text.RegularExpressions.GeneratedRegex("^/api/(auth/(me|config)|license|meta/[^/]+/tables(/[^/]+/[^/]+)?|dashboards/[^/]+)$")]
    private static partial Regex ReadOnlyPaths();

    /// <summary>Method-agnostic paths an embedded session may POST (visual-query fetch/export) — never identity or admin.</summary>
    [System.Text.RegularExpressions.GeneratedRegex("^/api/(data/.+|dashboards/[^/]+/widgets/[^/]+/data|embed/session|health(/.*)?)$")]
    private static partial Regex AnyMethodPaths();

    /// <summary>The embed-session allow-list predicate. The profiles path is excluded in any letter case, as routing
    /// matches it.</summary>
    public static bool Allowed(string method, string path) =>
        AnyMethodPaths().IsMatch(path) || (HttpMethods.IsGet(method) && ReadOnlyPaths().IsMatch(path)
            && !string.Equals(path, "/api/dashboards/profiles", StringComparison.OrdinalIgnoreCase));

    /// <summary>Endpoint-level defense for embedded tokens: the token authenticates the session, but access is granted
    /// only through the allow-list above; anything else answers 403.</summary>
    public static IApplicationBuilder UseEmbedSessionGate(this IApplicationBuilder app) =>
        app.Use(async (ctx, next) =>
        {
            // Only embedded principals are filtered; other sessions always pass through. A null
            // path becomes "", which matches neither pattern and so is denied.
            if (Mantenedores.Api.Auth.EmbedSessionHandler.IsEmbedded(ctx.User) &&
                !Allowed(ctx.Request.Method, ctx.Request.Path.Value ?? ""))
            {
                ctx.Response.StatusCode = 403;
                await ctx.Response.WriteAsJsonAsync(new { code = "mantenedores:forbidden", message = "No disponible en una página embebida.", status = 403 });
                // Returning without calling next keeps the endpoint from running after the 403
                // body is written.
                return;
            }
            await next();
        });

    public static void MapEmbed(this IEndpointRouteBuilder app)
    {
        var guard = Permissions.Policy(Permissions.ManageSecurity);
        // Every route in this group needs ManageSecurity. The session endpoint below is mapped on
        // app, not g, so it stays outside this policy.
        var g = app.MapGroup("/api/embed/apps").RequireAuthorization(guard);

        g.MapGet("/", (EmbedAppService apps, CancellationToken ct) => apps.ListAsync(ct));

        g.MapPost("/", async (EmbedAppInput body, ClaimsPrincipal user, EmbedAppService apps, CancellationToken ct) =>
        {
            // The creator's name falls back to "" when the identity has no name.
            var (app, secret) = await apps.CreateAsync(body, user.Identity?.Name ?? "", ct);
            return Results.Ok(new CreatedApp(app, secret));
        });

        g.MapPut("/{id}", (string id, EmbedAppInput body, EmbedAppService apps, CancellationToken ct) => apps.UpdateAsync(id, body, ct));

        g.MapPost("/{id}/secret", async (string id, EmbedAppService apps, CancellationToken ct) =>
        {
            var secret = await apps.RotateSecretAsync(id, ct);
            return new RotatedSecret(secret);
        });

        g.MapDelete("/{id}", async (string id, EmbedAppService apps, CancellationToken ct) =>
        {
            await apps.DeleteAsync(id, ct);
            return Results.NoContent();
        });

        // Session login — open (the host's iframe calls it), guarded by rate limit.
        app.MapPost("/api/embed/session", async (SessionRequest body, EmbedAppService apps, CancellationToken ct) =>
        {
            // A whitespace-only token gets a 400 before any exchange is tried. The token is
            // trimmed before it is exchanged.
            if (string.IsNullOrWhiteSpace(body.Token)) return Results.Problem(statusCode: 400, detail: "Falta el token firmado.");
            // Only EmbedTokenException becomes a 401. Any other exception propagates.
            try { return Results.Ok(await apps.ExchangeAsync(body.Token.Trim(), ct)); }
            catch (EmbedTokenException e) { return Results.Problem(statusCode: 401, detail: e.Message); }
        }).AllowAnonymous().RequireRateLimiting(RateLimiting.Login);
    }

    public sealed record SessionRequest(string Token);
    public sealed record CreatedApp(EmbedAppView App, string Secret);
    public sealed record RotatedSecret(string Secret);
}
