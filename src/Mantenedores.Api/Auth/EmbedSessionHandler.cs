/*
 * Authenticates requests whose Authorization header holds a "Bearer emb_" token by resolving the
 * session through EmbedAppService and building a principal from it. The selector scheme in
 * AuthSetup calls HasToken to route requests here. The app, profile, serialized scope and rows
 * claims are later read back by HttpAccessContext, and IsEmbedded makes PermissionsAsync grant no
 * permissions.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using Mantenedores.Api.Embed;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Mantenedores.Api.Auth;

/// <summary>
/// Valida la sesión embebida: lee el token de sesión, lo resuelve con
/// EmbedAppService y construye el principal con la app, el perfil, el
/// alcance de la sesión y las filas permitidas.
/// </summary>
public sealed class EmbedSessionHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    public const string SchemeName = "EmbedSession";
    public const string AppClaim = "emb_app";
    public const string ProfileClaim = "emb_profile";
    public const string ScopeClaim = "emb_scope";
    public const string RowsClaim = "emb_rows";

    private readonly EmbedAppService embedSessions;

    public EmbedSessionHandler(
        IOptionsMonitor<AuthenticationSchemeOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        EmbedAppService apps)
        : base(options, logger, encoder) => embedSessions = apps;

    /// <summary>
    /// The prefix check is ordinal and case-sensitive, so "bearer emb_x" is not routed here.
    /// </summary>
    public static bool HasToken(HttpRequest r) =>
        r.Headers.Authorization.ToString().StartsWith("Bearer emb_", StringComparison.Ordinal);

    public static bool IsEmbedded(ClaimsPrincipal user) => user.HasClaim(c => c.Type == AppClaim);

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // Returns NoResult rather than failing, so a request without an embedded token is simply
        // left unauthenticated here.
        if (!HasToken(Request)) return AuthenticateResult.NoResult();

        // The slice keeps the "emb_" prefix: "Bearer emb_abc " yields "emb_abc".
        var token = Request.Headers.Authorization.ToString()["Bearer ".Length..].Trim();
        // An unknown or expired session is a failure, not NoResult, so no other scheme is tried.
        if (await embedSessions.ReadSessionAsync(token, Context.RequestAborted) is not { } session)
            return AuthenticateResult.Fail("La sesión embebida venció o ya no es válida.");
        var (app, payload) = session;

        // Sets the name type so that Identity.Name reads the ClaimTypes.Name claim added next.
        var identity = new ClaimsIdentity(SchemeName, ClaimTypes.Name, ClaimTypes.Role);
        identity.AddClaim(new Claim(ClaimTypes.Name, EmbedAppService.UserName(app, payload)));
        identity.AddClaim(new Claim(AppClaim, app.Id));
        identity.AddClaim(new Claim(ProfileClaim, app.ProfileId));
        identity.AddClaim(new Claim(ScopeClaim, EmbedAppService.SerializePayload(payload)));
        identity.AddClaim(new Claim(RowsClaim, EmbedAppService.SerializeRows(app)));

        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName));
    }
}
