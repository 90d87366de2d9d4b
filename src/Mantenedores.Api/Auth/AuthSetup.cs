using System.Security.Claims;
using Mantenedores.Api.Embed;
using Mantenedores.Core.Security;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.IdentityModel.Tokens;
using StackExchange.Redis;

namespace Mantenedores.Api.Auth;

/// <summary>
/// Autenticación y autorización del back de Mantenedores.
///
/// Un esquema selector reenvía cada request al manejador que corresponde:
/// sesión embebida, access token o Bearer (JWT).
///
/// - Local: el back valida sus propios tokens JWT, firmados con Auth:JwtKey,
///   con issuer y audience iguales a Auth:Issuer. En cada request se verifica
///   además que el usuario siga activo (TokenService.IsActiveAsync).
/// - Jwt: el back valida los tokens que emite un IdP externo (Authority,
///   MetadataAddress o SigningKey simétrica), proyectando sus claims a nombre
///   y roles; opcionalmente exige un scope (Auth:Jwt:RequiredScope).
/// </summary>
public static class AuthSetup
{
    /// <summary>Política de administración: exige alguno de los roles de
    /// Auth:AdminRoles.</summary>
    public const string AdminPolicy = "admin";
    private const string SelectorScheme = "Mantenedores";

    /// <summary>
    /// Valida la configuración de Auth: permisos conocidos y claves con el
    /// largo mínimo según el modo.
    /// </summary>
    public static void Validate(AuthOptions auth)
    {
        // Permission keys are matched case-insensitively against Permissions.All, and the first
        // unknown key stops startup. A misspelled permission fails here instead of quietly
        // granting nothing.
        var unknown = auth.Permissions?.Keys.FirstOrDefault(k => !Permissions.All.Contains(k, StringComparer.OrdinalIgnoreCase));
        if (unknown is not null)
            throw new InvalidOperationException(
                $"Auth:Permissions:{unknown} no existe. Permisos válidos: {string.Join(", ", Permissions.All)}.");

        // Local mode checks only JwtKey. The Auth:Jwt settings are ignored and not validated.
        if (auth.Mode == AuthMode.Local)
        {
            if (auth.JwtKey.Length < 32)
                throw new InvalidOperationException(
                    "Modo Local: configure Auth:JwtKey con al menos 32 caracteres (variable de entorno Auth__JwtKey).");
            return;
        }

        var jwt = auth.Jwt;
        // At least one key source is required. Authority and MetadataAddress supply keys through
        // discovery, and SigningKey supplies a symmetric key directly.
        if (jwt.Authority.Length is 0 && jwt.MetadataAddress.Length is 0 && jwt.SigningKey.Length is 0)
            throw new InvalidOperationException(
                "Modo Jwt: configure Auth:Jwt:Authority (emisor OIDC), Auth:Jwt:MetadataAddress o Auth:Jwt:SigningKey.");
        // An empty SigningKey is allowed when discovery supplies the keys. Only a non-empty key
        // shorter than 32 characters is rejected.
        if (jwt.SigningKey.Length is > 0 and < 32)
            throw new InvalidOperationException(
                "Modo Jwt: Auth:Jwt:SigningKey debe tener al menos 32 caracteres.");
    }

    public static void AddMantenedoresAuth(this IServiceCollection services, AuthOptions auth)
    {
        // Validation runs before any scheme is registered, so a bad configuration throws at
        // startup rather than on the first request.
        Validate(auth);
        // Order matters: an embedded session also arrives as "Bearer emb_…", so it must be tested
        // before falling back to JwtBearer. Otherwise JwtBearer would try to read it as a JWT.
        services.AddAuthentication(SelectorScheme)
            .AddPolicyScheme(SelectorScheme, null, o => o.ForwardDefaultSelector = ctx =>
                EmbedSessionHandler.HasToken(ctx.Request) ? EmbedSessionHandler.SchemeName
                : AccessTokenHandler.HasToken(ctx.Request) ? AccessTokenHandler.SchemeName
                : JwtBearerDefaults.AuthenticationScheme)
            .AddScheme<AuthenticationSchemeOptions, AccessTokenHandler>(AccessTokenHandler.SchemeName, null)
            .AddScheme<AuthenticationSchemeOptions, EmbedSessionHandler>(EmbedSessionHandler.SchemeName, null)
            .AddJwtBearer(o =>
            {
                // El principal conserva los claim types nativos del JWT (name/role)
                // y Normalize agrega los estándar .NET encima —
                // MapInboundClaims=false evita el renombrado automático.
                o.MapInboundClaims = false;
                // These point Identity.Name and IsInRole at the standard claim types that
                // Normalize adds, not at the raw JWT names.
                o.TokenValidationParameters = new TokenValidationParameters
                {
                    NameClaimType = ClaimTypes.Name,
                    RoleClaimType = ClaimTypes.Role,
                };

                if (auth.Mode == AuthMode.Local)
                {
                    // El emisor es este mismo back: issuer + audience coinciden con
                    // Auth:Issuer y la firma se valida contra Auth:JwtKey.
                    o.TokenValidationParameters.ValidIssuer = auth.Issuer;
                    // This back is both issuer and audience of its own tokens, so both must equal
                    // Auth:Issuer.
                    o.TokenValidationParameters.ValidAudience = auth.Issuer;
                    o.TokenValidationParameters.IssuerSigningKey = TokenService.SigningKey(auth.JwtKey);
                    o.TokenValidationParameters.ClockSkew = TimeSpan.FromMinutes(1);
                }
                else
                {
                    var jwt = auth.Jwt;
                    if (jwt.Authority.Length > 0) o.Authority = jwt.Authority;
                    if (jwt.MetadataAddress.Length > 0) o.MetadataAddress = jwt.MetadataAddress;
                    o.RequireHttpsMetadata = jwt.RequireHttpsMetadata;
                    var tvp = o.TokenValidationParameters;
                    // A value of zero makes expiry exact, with no tolerance.
                    tvp.ClockSkew = TimeSpan.FromSeconds(jwt.ClockSkewSeconds);
                    // The audience is checked only when one is configured; with an empty Audience
                    // any aud value is accepted.
                    tvp.ValidateAudience = jwt.Audience.Length > 0;
                    if (jwt.Audience.Length > 0) tvp.ValidAudience = jwt.Audience;
                    if (jwt.Issuer.Length > 0) tvp.ValidIssuer = jwt.Issuer;
                    // Sin Issuer fijo: se acepta el propio del discovery document.
                    tvp.ValidateIssuer = jwt.Issuer.Length > 0 || jwt.Authority.Length > 0 || jwt.MetadataAddress.Length > 0;
                    // A symmetric key, if configured, is set here whether or not discovery is also
                    // used.
                    if (jwt.SigningKey.Length > 0) tvp.IssuerSigningKey = TokenService.SigningKey(jwt.SigningKey);
                }

                o.Events = new JwtBearerEvents
                {
                    OnTokenValidated = async ctx =>
                    {
                        // Normalize runs first so the active check reads the mapped name. The
                        // ctx.Result test skips the database lookup when Normalize already failed
                        // the token, for example for a missing scope.
                        await Normalize(ctx, auth);

                        // Modo Local: se rechaza el token de un usuario desactivado.
                        if (auth.Mode == AuthMode.Local && ctx.Result is null
                            && ctx.Principal?.Identity?.Name is { } username
                            && !await ctx.HttpContext.RequestServices.GetRequiredService<TokenService>().IsActiveAsync(username, ctx.HttpContext.RequestAborted))
                            ctx.Fail("El usuario fue desactivado.");
                    },
                };
            });

        // HttpAccessContext is a singleton that reads per-request state through
        // IHttpContextAccessor and HttpContext.Items. IAccessContext resolves to that same
        // instance.
        services.AddHttpContextAccessor();
        services.AddSingleton<HttpAccessContext>();
        services.AddSingleton<IAccessContext>(sp => sp.GetRequiredService<HttpAccessContext>());
        // A singleton is valid here because its only dependency, HttpAccessContext, is also a
        // singleton.
        services.AddSingleton<IAuthorizationHandler, PermissionHandler>();

        // AdminRoles is read from the auth instance captured at registration.
        services.AddAuthorization(o =>
        {
            // Exige un rol de Auth:AdminRoles, comparado sin distinguir mayúsculas.
            o.AddPolicy(AdminPolicy, p => p.RequireAssertion(ctx =>
                ClaimsMapper.IsAdmin(ctx.User.FindAll(ClaimTypes.Role).Select(c => c.Value), auth.AdminRoles)));

            // Una política por permiso.
            foreach (var permission in Permissions.All)
                o.AddPolicy(Permissions.Policy(permission), p => p
                    .RequireAuthenticatedUser()
                    .AddRequirements(new PermissionRequirement(permission)));
        });
    }

    /// <summary>
    /// Deja los claims en su forma nativa y agrega los tipos estándar .NET
    /// (nombre + rol) para que [Authorize]/ClaimsPrincipal funcionen. En modo
    /// Local se leen "preferred_username" y "role"; en modo Jwt los claims
    /// configurados y, si corresponde, se exige el scope configurado.
    /// </summary>
    private static Task Normalize(TokenValidatedContext ctx, AuthOptions auth)
    {
        var principal = ctx.Principal!;
        string nameClaim, roleClaim;
        if (auth.Mode is AuthMode.Local)
        {
            // Local tokens use fixed claim names, independent of the Auth:Jwt settings.
            nameClaim = "preferred_username";
            roleClaim = "role";
        }
        else
        {
            nameClaim = auth.Jwt.NameClaim;
            roleClaim = auth.Jwt.RoleClaim;
        }

        // The scope is only required in Jwt mode and only when RequiredScope is set.
        if (auth.Mode == AuthMode.Jwt && auth.Jwt.RequiredScope.Length > 0)
        {
            // "scope" como string separado por espacios; algunos issuers usan
            // "scp" — se soportan ambos.
            var scopes = principal.FindAll("scope").Concat(principal.FindAll("scp")).SelectMany(c =>
                c.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            // The match is ordinal, so "Api.Read" does not satisfy "api.read".
            if (!scopes.Contains(auth.Jwt.RequiredScope, StringComparer.Ordinal))
            {
                // Returning after Fail leaves the principal unchanged. The caller sees ctx.Result
                // set and skips the active-user check.
                ctx.Fail($"El token no trae el scope requerido '{auth.Jwt.RequiredScope}'.");
                return Task.CompletedTask;
            }
        }

        // The copy keeps every original claim, including native "name"/"role", and switches the
        // identity's name and role types to the standard ones.
        var identity = new ClaimsIdentity(principal.Identity, authenticationType: principal.Identity?.AuthenticationType, nameType: ClaimTypes.Name, roleType: ClaimTypes.Role);
        var name = ClaimsMapper.Name(principal, nameClaim);
        if (name is not null)
            identity.AddClaim(new Claim(ClaimTypes.Name, name));
        foreach (var role in ClaimsMapper.Roles(principal, roleClaim))
            identity.AddClaim(new Claim(ClaimTypes.Role, role));

        ctx.Principal = new ClaimsPrincipal(identity);
        return Task.CompletedTask;
    }
}
