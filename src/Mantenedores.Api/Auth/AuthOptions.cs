using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;
using Mantenedores.Core.Errors;
using Mantenedores.Core.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Mantenedores.Api.Auth;

/// <summary>
/// ISO 27001/27002 — Control de acceso. Autenticación con DOS modos:
///  1) "oidc" (enterprise, producción): OIDC/JWT contra el IdP de la empresa
///     (Azure AD/Entra ID, o Authentik por federación/OIDC). MANTENEDORES
///     no guarda contraseñas: valida el token y mapea claims/roles → permisos.
///  2) "jwt" (demo/desarrollo): login propio con BCrypt + JWT firmado.
/// En ambos modos la API queda protegida y la BD conserva las dimensiones
/// UserId / CreatedBy / ModifiedBy / DeletedBy poblados desde el principal
/// autenticado.
/// </summary>
public sealed class AuthOptions
{
    public const string Section = "Auth";

    public AuthMode Mode { get; set; } = AuthMode.Jwt;
    public List<string> AdminRoles { get; set; } = new();
    /// View → roles que pueden verla (opcional; si falta, todo autenticado).
    public Dictionary<string, List<string>>? Permissions { get; set; }

    // --- modo jwt (demo) ---
    public string JwtKey { get; set; } = "";
    public string Issuer { get; set; } = "Mantenedores";
    public int TokenMinutes { get; set; } = 480;
    public List<AuthUser> Users { get; set; } = new();

    // --- modo oidc (Azure AD / Entra ID o Authentik por federación/OIDC) ---
    public JwtSettings Jwt { get; set; } = new();
}

public sealed class AuthUser
{
    public string Username { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public List<string> Roles { get; set; } = new();
}

/// <summary>
/// Validación nativa del access token OIDC/JWT contra el IdP
/// (JwtBearer + metadatos OIDC + firma con JWKS). Autentica contra Azure AD /
/// Entra ID o Authentik (federación u OIDC). Issuer/Audience/RequireHttpsMetadata
/// se dejan configurables para que el cutover solo sea appsettings.
/// </summary>
public sealed class JwtSettings
{
    /// <summary>Authority OIDC del IdP (usado para descubrir issuer/JWKS si no se sobreescriben).</summary>
    public string Authority { get; set; } = "";
    /// <summary>Override opcional de la URL de metadatos OIDC (.well-known/openid-configuration).</summary>
    public string MetadataAddress { get; set; } = "";
    /// <summary>Clave de firma COMPARTIDA (modo HS256, hex ≥32 bytes). Si llega,
    /// la API FIRMA sesiones propias y valida con ella — sin depender de que
    /// el IdP emita tokens API (ForwardAuth solo reenvía ID tokens; Authentik
    /// no tiene provider OAuth2 confiable). Si está vacía, valida tokens del
    /// IdP por JWKS (RS/ES). Con la env var Auth__SigningKey basta: el cambio
    /// de IdP no requiere build.</summary>
    public string SigningKey { get; set; } = "";
    /// <summary>Audience esperado. Vacío = no se valida audience (cutover flexible).</summary>
    public string Audience { get; set; } = "";
    /// <summary>Issuer esperado. Vacío = se deriva/valida contra metadatos.</summary>
    public string Issuer { get; set; } = "";
    /// <summary>Exigir HTTPS en metadatos OIDC (true a viva; false solo si se evita HTTP del IdP interno).</summary>
    public bool RequireHttpsMetadata { get; set; } = true;
    /// <summary>Claim del token a usar como usuario (vacío = Name/preferred_username/sub).</summary>
    public string NameClaim { get; set; } = "";
    /// <summary>Claim de roles IdP (rol del token y/o nombre de grupo: el admin
    /// lista grupos en AdminRoles). Tanto roles como grupos pueden venir
    /// multivalor → se desglosan TODOS; vacío = roles/groups/realm_access/
    /// resource_access (Keycloak).</summary>
    public string RoleClaim { get; set; } = "";
    /// <summary>Scope obligatorio en el token ("scope" separado por espacios o
    /// "scp" de Microsoft). VACÍO = no se exige. Déjalo vacío con IdPs que no
    /// incluyen scopes custom por defecto (Authentik); fortalece con Authentik
    /// usando una Scope Mapping.</summary>
    public string RequiredScope { get; set; } = "";
    /// <summary>Tolerancia de reloj entre Mantenedores y el IdP (segundos). No
    /// alargar más allá de lo necesario (=superficie de ventana de
    /// replay).</summary>
    public int ClockSkewSeconds { get; set; } = 60;
    /// <summary>SOLO el login interactivo con redirect (<c>/api/auth/config</c>):
    /// id del App Registration (Azure AD / Authentik) del que la SPA inicia
    /// sesión con PKCE. El BEARER (modo oidc) NO consulta esto: valida por mode
    /// + Audience, así el rename del client_id no rompe tokens ya emitidos.</summary>
    public string ClientId { get; set; } = "";
    /// <summary>SOLO login interactivo: scopes a solicitar (OpenID Connect).</summary>
    public string Scopes { get; set; } = "openid profile";
    /// <summary>SOLO login interactivo: etiqueta del botón ("Entrar con Azure AD").</summary>
    public string ProviderName { get; set; } = "";
}

public sealed class AccessTokenHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    public const string SchemeName = "AccessToken";
    public const string TokenClaim = "mnt_token";

    private IAccessTokenStore _tokens;
    private TokenService _users;
    private IOptions<AuthOptions> _auth;

    public AccessTokenHandler(IOptionsMonitor<AuthenticationSchemeOptions> options,
        ILoggerFactory logger, UrlEncoder encoder,
        IAccessTokenStore tokens, TokenService users, IOptions<AuthOptions> auth)
        : base(options, logger, encoder)
    {
        _tokens = tokens; _users = users; _auth = auth;
    }

    /// <summary>
    /// true si el request trae un token de acceso: por Bearer (REST) O por
    /// Basic (MCP) — el mismo secreto viaja como password; el usuario es de
    /// etiqueta.
    /// </summary>
    public static bool HasToken(Microsoft.AspNetCore.Http.HttpRequest r) =>
        Secret(r) is not null;

    /// <summary>El secreto del token de acceso (Bearer directo o, para clientes
    /// MCP/REST, password de Basic), o null.</summary>
    public static string? Secret(Microsoft.AspNetCore.Http.HttpRequest r)
    {
        var header = r.Headers.Authorization.ToString();
        if (header.StartsWith("Bearer mnt_", StringComparison.Ordinal))
            return header["Bearer ".Length..].Trim();
        if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return null;
        try
        {
            var raw = System.Text.Encoding.UTF8.GetString(
                Convert.FromBase64String(header["Basic ".Length..].Trim()));
            var pass = raw[(raw.IndexOf(':') + 1)..];
            return pass.StartsWith(AccessToken.SecretPrefix, StringComparison.Ordinal) ? pass : null;
        }
        catch (FormatException) { return null; }
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var secret = Secret(Request);
        if (secret is null) return AuthenticateResult.NoResult();
        var token = await _tokens.FindByHashAsync(AccessToken.HashOf(secret), Context.RequestAborted);
        if (token is null) return AuthenticateResult.Fail("Token de acceso inválido.");
        var now = DateTimeOffset.UtcNow;
                if (token.ExpiresAt is { } exp && exp <= now) return AuthenticateResult.Fail("El token de acceso venció.");

        // En modo local los roles se RE-LEEN de la pertenencia VIGENTE
        // (identidad en la base), nunca de los roles congelados en el token.
        // En OIDC los roles son los del token: no se tocan.
        IEnumerable<string> roles = token.Roles;
        if (_auth.Value.Mode == AuthMode.Local)
        {
            if (!await _users.IsActiveAsync(token.Owner, Context.RequestAborted))
                return AuthenticateResult.Fail("El usuario del token está desactivado.");
            roles = _users.RolesOf(token.Owner);
        }

        var identity = new ClaimsIdentity(SchemeName, ClaimTypes.Name, ClaimTypes.Role);
        identity.AddClaim(new Claim(ClaimTypes.Name, token.Owner));
        identity.AddClaim(new Claim(TokenClaim, token.Id));
        foreach (var r in roles)
            identity.AddClaim(new Claim(ClaimTypes.Role, r));

        // Uso del token (auditoría): se registra solo si pasó más de 1
        // minuto desde el último uso registrado.
        if (token.LastUsedAt is not { } last || now - last > TimeSpan.FromMinutes(1))
            await _tokens.TouchAsync(token.Id, now, CancellationToken.None);

        return AuthenticateResult.Success(
            new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName));
    }
}
