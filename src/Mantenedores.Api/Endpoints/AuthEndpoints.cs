using System.Security.Claims;
using Microsoft.Extensions.Options;
using Mantenedores.Api.Auth;
using Mantenedores.Api.Infrastructure;
using Mantenedores.Api.Licensing;
using Mantenedores.Core.Security;

namespace Mantenedores.Api.Endpoints;

/// <summary>
/// Maps the auth endpoints: config and login are anonymous, /me needs an authenticated user.
/// </summary>
public static class AuthEndpoints
{
    public static void MapAuth(this IEndpointRouteBuilder app)
    {
        // Abierto: el cliente lo usa antes de autenticarse
        app.MapGet("/api/auth/config", (IOptions<AuthOptions> options) =>
        {
            var o = options.Value;
            // Any mode other than Local is reported as Jwt. Empty Authority, ClientId or
            // ProviderName go out as null, so the client can test for absence.
            return o.Mode != AuthMode.Local
                ? new AuthConfigResponse(AuthMode.Jwt,
                    o.Jwt.Authority.Length > 0 ? o.Jwt.Authority : null,
                    o.Jwt.ClientId.Length > 0 ? o.Jwt.ClientId : null,
                    o.Jwt.Scopes,
                    o.Jwt.ProviderName.Length > 0 ? o.Jwt.ProviderName : null)
                : new AuthConfigResponse(AuthMode.Local, null, null, null, null);
        }).AllowAnonymous();

        // Login local: emite el JWT para el modo Local
        app.MapPost("/api/auth/login", async (
            LoginRequest req, TokenService tokens, IOptions<AuthOptions> options,
            LicenseService license, CancellationToken ct) =>
        {
            // Outside Local mode this route answers 404, as if local login did not exist.
            if (options.Value.Mode != AuthMode.Local)
                return Results.Problem(detail: "El inicio de sesión lo hace el proveedor de identidad configurado.",
                    statusCode: StatusCodes.Status404NotFound, title: "Login local desactivado");

            // A blank username skips validation and a null password is passed as an empty string.
            // Both end in the same 401 as a wrong password.
            var user = string.IsNullOrWhiteSpace(req.Username)
                ? null : await tokens.ValidateAsync(req.Username, req.Password ?? "", ct);
            if (user is null)
                return Results.Problem(detail: "Usuario o contraseña incorrectos.",
                    statusCode: StatusCodes.Status401Unauthorized, title: "No autorizado");

            // Control de colisiones: el login consume un puesto de la licencia.
            await license.EnsureSeatAsync(user.Username, ct);

            // The seat is taken before the token is issued, so a token only goes out once
            // EnsureSeatAsync has completed.
            var (token, exp) = tokens.Issue(user);
            return Results.Ok(new LoginResponse(token, exp, user.Username));
        })
        .AllowAnonymous()
        .RequireRateLimiting(RateLimiting.Login);

        // Abierto (logueado): el cliente lee su identidad y qué puede hacer
        app.MapGet("/api/auth/me", async (
            ClaimsPrincipal user, HttpContext http, HttpAccessContext access,
            IOptions<AuthOptions> options, CancellationToken ct) =>
        {
            var roles = Permissions.Roles(user);
            // Profiles, dashboards and the open flag all come from this one lookup.
            var mine = await access.ForAsync(user, http, ct);
            return new MeResponse(user.Identity?.Name, roles,
                ClaimsMapper.IsAdmin(roles, options.Value.AdminRoles),
                await access.PermissionsAsync(user, http, ct),
                mine.IsOpen, mine.ProfileNames, DataOperations.ToNames(mine.Dashboards));
        }).RequireAuthorization();
    }

    public sealed record LoginRequest(string? Username, string? Password);
    public sealed record LoginResponse(string Token, DateTime ExpiresAt, string Username);

    /// <summary>Cómo se hace el login (Local: usuario + clave · Jwt: el browser del proveedor).</summary>
    public sealed record AuthConfigResponse(AuthMode Mode, string? Authority, string? ClientId,
        string? Scopes, string? ProviderName);

    /// <summary>Identidad del usuario y lo que puede hacer (vacío = abierto: no hay permisos
    /// configurados). <c>Profiles</c> son los perfiles de la plataforma;
    /// <c>Roles</c> son los roles del proveedor de identidad, que también confieren acceso.</summary>
    public sealed record MeResponse(string? Name, IReadOnlyList<string> Roles, bool IsAdmin,
        IReadOnlyList<string> Permissions, bool SecurityOpen, IReadOnlyList<string> Profiles,
        IReadOnlyList<string>? Dashboards = null);
}
