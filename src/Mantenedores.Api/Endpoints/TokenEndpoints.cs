using System.Security.Claims;
using System.Security.Cryptography;
using Mantenedores.Api.Auth;
using Mantenedores.Api.Licensing;
using Mantenedores.Api.Mcp;
using Mantenedores.Core.Errors;
using Mantenedores.Core.Licensing;
using Mantenedores.Core.Security;
using Microsoft.Extensions.Options;

namespace Mantenedores.Api.Endpoints;

/// <summary>API de tokens de acceso: crear, listar y revocar.</summary>
public static class TokenEndpoints
{
    public static void MapTokens(this IEndpointRouteBuilder app)
    {
        // Authorization covers the whole group, including the MCP status route.
        var api = app.MapGroup("/api/tokens").RequireAuthorization();

        // Estado del agente y endpoint de MCP — para que la integración le muestre
        // por sí sola cómo conectarse. Si MCP no está habilitado, avisa claro en
        // lugar de dejar a la IA golpeando una URL vacía.
        api.MapGet("/mcp", (IOptions<McpOptions> mcp) => new
        {
            enabled = mcp.Value.Enabled,
            path = McpSetup.Path.TrimStart('/'),
        });

        api.MapGet("/", async (ClaimsPrincipal user, IAccessTokenStore store, CancellationToken ct) =>
        {
            var tokens = await store.ListAsync(Owner(user), ct);
            // Info leaves out the hash and roles, so listings never expose them.
            return tokens.Select(Info);
        });

        api.MapPost("/", async (CreateTokenRequest body, ClaimsPrincipal user,
                                IAccessTokenStore store, LicenseService license, CancellationToken ct) =>
        {
            // The license check runs before validation, so an unlicensed caller is refused
            // whatever the body holds.
            await license.RequireAsync(Feature.Ai, ct);
            var owner = Owner(user);
            var name = (body.Name ?? "").Trim();
            // A null name becomes empty, and whitespace-only names trim to empty, so both fail
            // here just as names over 100 characters do.
            if (name.Length is > 100 or 0)
                throw new ValidationException("name", "es obligatorio (máx. 100)");
            // Null Days means no expiry; otherwise 1 to 3650 inclusive.
            if (body.Days is { } d && (d < 1 || d > 3650))
                throw new ValidationException("days", "entre 1 y 3650 días, o sin vencimiento");

            var secret = AccessToken.NewSecret();
            var token = new AccessToken
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = name,
                Owner = owner,
                // El rol vive en el token: el acceso que se creó queda congelado.
                Roles = user.FindAll(ClaimTypes.Role).Select(c => c.Value)
                            .Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                Prefix = secret[..(AccessToken.SecretPrefix.Length + 6)],
                Hash = AccessToken.HashOf(secret),
                CreatedAt = DateTimeOffset.UtcNow,
                ExpiresAt = body.Days is { } days ? DateTimeOffset.UtcNow.AddDays(days) : null,
            };
            await store.SaveAsync(token, ct);
            // El valor completo se devuelve solo aquí: nunca se guarda ni se vuelve a mostrar.
            return Results.Ok(new CreatedToken(Info(token), secret));
        });

        api.MapDelete("/{id}", async (string id, ClaimsPrincipal user,
                                       IAccessTokenStore store, CancellationToken ct) =>
        {
            // The delete is scoped to the owner, so another user's token id gets 404, the same as
            // an unknown id.
            var removed = await store.DeleteAsync(id, Owner(user), ct);
            return removed ? Results.NoContent() : Results.NotFound();
        });
    }

    /// <summary>
    /// El usuario dueño de los tokens es quien inició sesión. Con token propio no
    /// se gestionan tokens: crear uno nuevo heredaría los roles de éste.
    /// </summary>
    private static string Owner(ClaimsPrincipal user)
    {
        // Every endpoint that calls this rejects callers carrying the "mnt_token" claim, so
        // listing, creating and revoking all need a session; a session without a user name is
        // rejected too.
        if (user.HasClaim(c => c.Type == AccessTokenHandler.TokenClaim))
            throw new OperationNotAllowedException("Los tokens de acceso se administran desde una sesión, no con otro token.");
        return user.Identity?.Name ?? throw new OperationNotAllowedException("La sesión no tiene un nombre de usuario.");
    }

    private static TokenInfo Info(AccessToken t) =>
        new(t.Id, t.Name, t.Prefix, t.CreatedAt, t.ExpiresAt, t.LastUsedAt);

    /// <summary>Sin <paramref name="Days"/>, el token no vence.</summary>
    public sealed record CreateTokenRequest(string Name, int? Days);
    public sealed record TokenInfo(string Id, string Name, string Prefix,
        DateTimeOffset CreatedAt, DateTimeOffset? ExpiresAt, DateTimeOffset? LastUsedAt);
    public sealed record CreatedToken(TokenInfo Token, string Secret);
}
