using System.Security.Claims;
using Mantenedores.Api.Embed;
using Mantenedores.Core.Security;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace Mantenedores.Api.Auth;

/// <summary>
/// Acceso del request actual: para una sesión embebida lo calcula a partir
/// del perfil y el alcance de la sesión; si no, a partir de los roles del
/// usuario. El resultado se cachea en HttpContext.Items.
/// </summary>
public sealed class HttpAccessContext(
    IHttpContextAccessor http,
    SecurityService security,
    IOptions<AuthOptions> auth) : IAccessContext
{
    /// <summary>
    /// A private object key cannot collide with any string key in Items.
    /// </summary>
    private static readonly object Key = new();

    /// <summary>Registra el acceso resuelto en el request.</summary>
    public static void Use(HttpContext ctx, UserAccess access) => ctx.Items[Key] = access;

    /// <summary>
    /// El acceso del request actual. Sin HttpContext devuelve acceso
    /// irrestricto.
    /// </summary>
    public async ValueTask<UserAccess> CurrentAsync(CancellationToken ct)
    {
        var ctx = http.HttpContext;
        return ctx is null ? UserAccess.All : await ForAsync(ctx.User, ctx, ct);
    }

    /// <summary>El acceso de un principal arbitrario.</summary>
    public async ValueTask<UserAccess> ForAsync(ClaimsPrincipal user, HttpContext? ctx, CancellationToken ct)
    {
        // Access is computed once per request: a value stored earlier in Items, by this method or
        // by Use, is returned as is.
        if (ctx?.Items[Key] is UserAccess cached) return cached;

        // The session path applies only when the scope claim deserializes; otherwise access comes
        // from roles.
        if (user.FindFirst(EmbedSessionHandler.ScopeClaim)?.Value is { } scope
            && EmbedAppService.DeserializePayload(scope) is { } session)
        {
            var name = user.Identity?.Name ?? "";
            var profiles = await security.ProfilesAsync(ct);
            // A missing rows claim passes null to AccessFor.
            var access = EmbedAppService.AccessFor(name, profiles, user.FindFirst(EmbedSessionHandler.ProfileClaim)?.Value ?? "", session,
                user.FindFirst(EmbedSessionHandler.RowsClaim)?.Value is { } rows ? EmbedAppService.DeserializeRows(rows) : null);
            // Without an HttpContext nothing is cached, and every call recomputes.
            if (ctx is not null) ctx.Items[Key] = access;
            return access;
        }

        // The admin flag is derived from these same roles compared with Auth:AdminRoles.
        var roles = Permissions.Roles(user);
        var roleAccess = await security.AccessForAsync(user.Identity?.Name, roles,
            ClaimsMapper.IsAdmin(roles, auth.Value.AdminRoles), ct);
        if (ctx is not null) ctx.Items[Key] = roleAccess;
        return roleAccess;
    }

    /// <summary>
    /// Permisos del request, los que evalúa PermissionHandler. Ninguno para
    /// una sesión embebida.
    /// </summary>
    public async ValueTask<IReadOnlyList<string>> PermissionsAsync(ClaimsPrincipal user, HttpContext? ctx, CancellationToken ct)
    {
        // An embedded session has no permissions, so every permission policy denies it.
        if (EmbedSessionHandler.IsEmbedded(user)) return Array.Empty<string>();

        // Permisos otorgados por los roles (Auth:Permissions).
        HashSet<string> granted = Permissions.Granted(auth.Value, Permissions.Roles(user)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Permisos de la app del usuario.
        var access = await ForAsync(user, ctx, ct);
        // Canonical returns null for app permission names it does not know, and those are dropped.
        foreach (var canonical in access.AppPermissions.Select(Permissions.Canonical))
            if (canonical is not null) granted.Add(canonical);
        // Each permission appears at most once, in Permissions.All order and with its canonical
        // spelling.
        return Permissions.All.Where(granted.Contains).ToList();
    }

    /// <summary>Chequeo puntual de un permiso.</summary>
    public async ValueTask<bool> HasAsync(ClaimsPrincipal user, HttpContext? ctx, string permission, CancellationToken ct) =>
        (await PermissionsAsync(user, ctx, ct)).Contains(permission);
}
