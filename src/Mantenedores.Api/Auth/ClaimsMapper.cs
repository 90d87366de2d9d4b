using System.Security.Claims;
using System.Text.Json;

namespace Mantenedores.Api.Auth;

/// <summary>
/// Convierte claims de un JWT en un nombre de usuario o una lista de roles.
///
/// Soporta claims repetidos, un claim con un JSON array, objetos anidados
/// (ruta con puntos, p. ej. "realm_access.roles") y strings JSON.
/// </summary>
public static class ClaimsMapper
{
    /// <summary>
    /// This order is the priority order: the first non-empty value found wins.
    /// </summary>
    private static readonly string[] DefaultNameClaims = ["preferred_username", "name", "email", "sub"];
    private static readonly string[] DefaultRoleClaims = ["role", "roles", "groups"];

    public static string? Name(ClaimsPrincipal principal, string? configured)
    {
        // Paths are tried in configured order. With "upn,email" and a token carrying both claims,
        // upn is returned.
        foreach (var path in Paths(configured, DefaultNameClaims))
        foreach (var value in Values(principal, path))
            if (value.Length > 0) return value;
        return null;
    }

    public static IReadOnlyList<string> Roles(ClaimsPrincipal principal, string? configured)
    {
        // Duplicates are dropped case-insensitively and the first spelling is kept, so "Admin"
        // then "admin" gives ["Admin"].
        var roles = new List<string>();
        foreach (var path in Paths(configured, DefaultRoleClaims))
        foreach (var value in Values(principal, path))
            if (value.Length > 0 && !roles.Contains(value, StringComparer.OrdinalIgnoreCase))
                roles.Add(value);
        return roles;
    }

    /// <summary>
    /// Indica si algún rol está entre los roles de administración
    /// (comparación sin distinguir mayúsculas).
    /// </summary>
    public static bool IsAdmin(IEnumerable<string> roles, IEnumerable<string> adminRoles)
        => roles.Intersect(adminRoles, StringComparer.OrdinalIgnoreCase).Any();

    /// <summary>Rutas configuradas (separadas por coma) o, si no hay, las
    /// rutas por defecto.</summary>
    private static string[] Paths(string? configured, string[] defaults) =>
        string.IsNullOrWhiteSpace(configured)
            ? defaults
            : configured.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// The first segment is the claim type and the rest walks its JSON. For "realm_access.roles"
    /// with the value {"roles":["a","b"]}, this yields a and b.
    /// </summary>
    public static IEnumerable<string> Values(ClaimsPrincipal principal, string path)
    {
        var parts = path.Split('.');
        foreach (var claim in principal.FindAll(parts[0]))
        {
            // A plain single-segment value is returned as is. A value behind a sub-path always has
            // to be JSON.
            if (parts.Length == 1 && !LooksLikeJson(claim.Value))
            {
                yield return claim.Value;
                continue;
            }

            var root = TryParse(claim.Value);
            if (root is null)
            {
                // Parecía JSON pero no parsea: sin sub-ruta se usa el valor
                // tal cual; con sub-ruta no aporta nada.
                if (parts.Length == 1)
                    yield return claim.Value;
                continue;
            }

            // For a single-segment path, parts[1..] is empty, so Navigate returns the strings of
            // the array itself.
            foreach (var value in Navigate(root.Value, parts[1..]))
                yield return value;
        }
    }

    private static IEnumerable<string> Navigate(JsonElement element, string[] rest)
    {
        if (rest.Length > 0)
        {
            // A missing property, or a non-object along the path, yields nothing.
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(rest[0], out var child))
                foreach (var value in Navigate(child, rest[1..]))
                    yield return value;
            yield break;
        }

        switch (element.ValueKind)
        {
            // Only string items count. ["a",1,{"x":"y"}] yields just "a".
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String) yield return item.GetString()!;
                }
                break;
            // A string at the end of the path yields itself. Numbers, booleans, null and objects
            // yield nothing.
            case JsonValueKind.String:
                yield return element.GetString()!;
                break;
        }
    }

    private static JsonElement? TryParse(string value)
    {
        try { return JsonDocument.Parse(value).RootElement; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Only the first character is tested, so leading whitespace makes the value plain text.
    /// </summary>
    private static bool LooksLikeJson(string value) => value.StartsWith('[') || value.StartsWith('{');
}
