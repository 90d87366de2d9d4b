/*
 * Maps each of the four permissions to the roles that grant it, then works out which permissions a
 * user's roles give them. Configured mappings override the built-in defaults, and admin roles
 * grant every permission.
 */
using System.Security.Claims;

namespace Mantenedores.Api.Auth;

public static class Permissions
{
    public const string ConfigureTables = "ConfigureTables";
    public const string ManageConnections = "ManageConnections";
    public const string ManageSecurity = "ManageSecurity";
    public const string ViewAudit = "ViewAudit";

    public static readonly IReadOnlyList<string> All =
    [
        ConfigureTables, ManageConnections, ManageSecurity, ViewAudit
    ];

    public static readonly IReadOnlyDictionary<string, string> DefaultRoles =
        new Dictionary<string, string>
        {
            [ConfigureTables] = "mnt-configurador",
            [ManageConnections] = "mnt-conexiones",
            [ManageSecurity] = "mnt-seguridad",
            [ViewAudit] = "mnt-auditor"
        };

    /// <summary>
    /// Builds the policy name by prefixing "perm:", so ViewAudit becomes "perm:ViewAudit".
    /// </summary>
    public static string Policy(string permission) => "perm:" + permission;

    public static IReadOnlyList<string> RolesFor(AuthOptions auth, string permission)
    {
        // A configured role list is used only when it is non-empty; otherwise the default role is
        // used. DefaultRoles must therefore cover every permission, or the indexer throws. Admin
        // roles are then added, and duplicates are dropped case-insensitively.
        var mapped = auth.Permissions?.TryGetValue(permission, out var r) == true && r.Count > 0
            ? r
            : new List<string> { DefaultRoles[permission] };
        return mapped.Concat(auth.AdminRoles).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static IReadOnlyList<string> Granted(AuthOptions auth, IEnumerable<string> roles)
    {
        var set = roles.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Recomputes the roles for each permission and grants it when any of the user's roles
        // matches, ignoring case.
        return All.Where(p => RolesFor(auth, p).Any(set.Contains)).ToList();
    }

    /// <summary>
    /// Returns the declared spelling of a permission name matched case-insensitively, or null if
    /// there is no match.
    /// </summary>
    public static string? Canonical(string name) =>
        All.FirstOrDefault(p => string.Equals(p, name, StringComparison.OrdinalIgnoreCase));

    public static IReadOnlyList<string> Roles(ClaimsPrincipal user) =>
        user.FindAll(ClaimTypes.Role).Select(c => c.Value).ToList();
}
