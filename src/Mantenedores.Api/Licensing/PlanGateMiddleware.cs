using Mantenedores.Api.Auth;
using Mantenedores.Core.Errors;
using Microsoft.Extensions.Options;

namespace Mantenedores.Api.Licensing;

/// <summary>
/// Enforce the acquired plan on every API call: it only lets through what the contract buys.
/// </summary>
public sealed class PlanGateMiddleware
{
    private static readonly string[] Open = ["/api/health", "/api/auth", "/api/license"];
    private readonly RequestDelegate _next;

    public PlanGateMiddleware(RequestDelegate next) => _next = next;

    public async Task InvokeAsync(HttpContext http, LicenseService license, IOptions<AuthOptions> auth)
    {
        var path = http.Request.Path;
        // Whole-segment match: /api/healthz stays gated, and paths outside /api pass ungated.
        if (!path.StartsWithSegments("/api") || Open.Any(p => path.StartsWithSegments(p)))
        {
            await _next(http);
            return;
        }
        var ct = http.RequestAborted;
        var status = await license.GetAsync(ct);
        // Runs before the feature and seat checks; /api/license stays open so a Business key can
        // still be activated.
        if (status.RequiresBusiness.Count > 0)
            throw new PlanLimitException("Esta instalación usa funciones del plan Empresa: " + string.Join("; ", status.RequiresBusiness)
                + ". Active una licencia Empresa en Plan o en License:Key.");
        // MCP needs the Ai feature (Pro).
        if (path.StartsWithSegments("/api/mcp")) await license.RequireAsync(Core.Licensing.Feature.Ai, ct);
        // Seats count only in Local mode, for authenticated users with a non-empty name.
        if (auth.Value.Mode == AuthMode.Local && http.User.Identity is { IsAuthenticated: true, Name: var u } && u is { Length: > 0 }
            && !EmbedSessionHandler.IsEmbedded(http.User))   // the embed consumes no seat
            await license.EnsureSeatAsync(u, ct);
        await _next(http);
    }
}
