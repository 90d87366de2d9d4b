/*
 * Registers the security administration endpoints under /api/security. The routes serve a catalog
 * for building profiles, create, update and delete profiles, and create, update and delete local
 * users. Profile bodies pass through Normalize, which validates them and turns operation names
 * into canonical form through Ops before the store saves them. Every write calls
 * security.ChangedAsync after the store call so the new rules apply at once. User writes first
 * call tokens.InvalidateUsers and license.Invalidate, because active users take license seats.
 */
using System.Security.Claims;
using System.Text.RegularExpressions;
using Mantenedores.Api.Auth;
using Mantenedores.Api.Licensing;
using Mantenedores.Core.Errors;
using Mantenedores.Core.Licensing;
using Mantenedores.Core.Security;
using Microsoft.Extensions.Options;

namespace Mantenedores.Api.Endpoints;

/// <summary>
/// Administración remota de la seguridad sin tocar <c>appsettings.json</c>:
/// los perfiles viven en la plataforma y los cambios aplican de inmediato.
/// Requieren el permiso de aplicación <see cref="Permissions.ManageSecurity"/>
/// (los roles administrativos y los admins heredan).
/// </summary>
public static partial class SecurityEndpoints
{
    /// <summary>Largo mínimo de una clave nueva: la validación vive en la API y el Studio la refleja de aquí.</summary>
    public const int MinPasswordLength = 8;

    /// <summary>
    /// Every route is added to one group, so the permission policy set on that group covers all of
    /// them.
    /// </summary>
    public static void MapSecurity(this IEndpointRouteBuilder app)
    {
        // A route added to this group later inherits the ManageSecurity policy, and any route
        // mapped outside the group does not.
        var group = app.MapGroup("/api/security")
            .RequireAuthorization(Permissions.Policy(Permissions.ManageSecurity));

        // Catálogo para armar perfiles (y cachearse en el Studio).
        group.MapGet("/info", (IOptions<AuthOptions> auth) => new SecurityInfo(
            auth.Value.Mode,
            Permissions.All,
            DataOperations.Names.Keys.ToList(),
            auth.Value.AdminRoles,
            MinPasswordLength));

        // Returns the store's profiles as stored, with no reshaping.
        group.MapGet("/profiles", (SecurityService security, CancellationToken ct) =>
            security.Store.ListProfilesAsync(ct));

        group.MapPut("/profiles/{id}", async (
            string id, ProfileRequest body, SecurityService security,
            ClaimsPrincipal user, LicenseService license, CancellationToken ct) =>
        {
            // The license check runs before Normalize, so an unlicensed call fails on the feature
            // even when its body is also invalid.
            await license.RequireAsync(Feature.Profiles, ct);
            // Normalize lowercases the route id, so PUT /profiles/Ventas saves and returns the id
            // "ventas".
            var profile = Normalize(id, body);
            await security.Store.SaveProfileAsync(profile, user.Identity?.Name, ct);
            // ChangedAsync runs only after the save completes, so anything it triggers already
            // sees the new profile.
            await security.ChangedAsync(ct);
            return Results.Ok(profile);
        });

        group.MapDelete("/profiles/{id}", async (
            string id, SecurityService security, CancellationToken ct) =>
        {
            // ChangedAsync runs even when nothing was removed, and removed decides between 204 and
            // 404.
            var removed = await security.Store.DeleteProfileAsync(id, ct);
            await security.ChangedAsync(ct);
            return removed ? Results.NoContent() : Results.NotFound();
        });

        // Usuarios locales (modo Local): credenciales que vive la plataforma.
        group.MapGet("/users", async (ISecurityStore store, IOptions<AuthOptions> auth,
            CancellationToken ct) =>
        {
            // Escritos en la configuración (Auth:Users): de solo lectura desde aquí.
            IEnumerable<UserResponse> configured = auth.Value.Users
                .Select(u => new UserResponse(u.Username.ToLowerInvariant(), null, true, "config"));
            // Configuration users are lowercased and tagged "config". Stored users are tagged
            // "local". Both lists are merged and sorted by ordinal comparison.
            var stored = await store.ListUsersAsync(ct);
            return configured
                .Concat(stored.Select(u => new UserResponse(u.Username, u.DisplayName, u.Active, "local")))
                .OrderBy(u => u.Username, StringComparer.Ordinal)
                .ToList();
        });

        group.MapPut("/users/{username}", async (
            string username, UserRequest body, ISecurityStore store, TokenService tokens,
            SecurityService security, IOptions<AuthOptions> auth, LicenseService license,
            CancellationToken ct) =>
        {
            // Stored users can only log in in Local mode, so writes are refused in any other mode.
            if (auth.Value.Mode != AuthMode.Local)
            {
                throw new OperationNotAllowedException(
                    "Los usuarios propios solo inician sesión en modo Local; en modo Jwt " +
                    "asocie a los perfiles los usuarios o roles del proveedor.");
            }
            // A null username becomes an empty string, which fails the pattern and yields a
            // validation error.
            var name = (username ?? "").Trim().ToLowerInvariant();
            if (!UsernamePattern().IsMatch(name))
                throw new ValidationException("username", "use minúsculas, números, . _ @ o - (máx. 100)");
            // Names already defined under Auth:Users are rejected so a stored user never
            // duplicates a configuration user.
            if (tokens.IsConfigUser(name))
            {
                throw new ValidationException("username",
                    "ya existe en la configuración (Auth:Users); edítelo ahí");
            }

            var existing = await store.GetUserAsync(name, ct);
            string passwordHash;
            // An empty password keeps the existing hash. For a new user there is no hash to keep,
            // so the request fails.
            if (string.IsNullOrEmpty(body.Password))
            {
                passwordHash = existing?.PasswordHash
                    ?? throw new ValidationException("password", "es obligatoria para un usuario nuevo");
            }
            else
            {
                // Length is counted in string characters on the raw password, before hashing.
                if (body.Password.Length < MinPasswordLength)
                    throw new ValidationException("password", $"debe tener al menos {MinPasswordLength} caracteres");
                passwordHash = PasswordHasher.Hash(body.Password);
            }

            // Un usuario que pasa a estar activo ocupa un cupo de la licencia.
            var goingActive = body.Active ?? existing?.Active ?? true;
            // A seat check is needed only when the user ends up active and was not active before.
            // With Active null, a new user becomes active and is checked. An existing active user
            // is not checked. An existing inactive user stays inactive and is not checked.
            if (goingActive && existing?.Active != true)
                await license.EnsureRoomForUserAsync(ct);

            // For DisplayName, a null in the body keeps the stored value, a blank string clears it
            // to null, and any other text is trimmed.
            var user = new LocalUser
            {
                Username = name,
                DisplayName = body.DisplayName is { } d
                    ? (d.Trim().Length > 0 ? d.Trim() : null)
                    : existing?.DisplayName,
                PasswordHash = passwordHash,
                Active = body.Active ?? existing?.Active ?? true,
            };
            // The save happens before the invalidations, so services that reload users or license
            // data afterwards see the saved user.
            await store.SaveUserAsync(user, ct);
            tokens.InvalidateUsers();
            license.Invalidate();
            await security.ChangedAsync(ct);
            return Results.Ok(new UserResponse(user.Username, user.DisplayName, user.Active, "local"));
        });

        group.MapDelete("/users/{username}", async (
            string username, ISecurityStore store, TokenService tokens,
            SecurityService security, LicenseService license, CancellationToken ct) =>
        {
            // Follows the same invalidation order as the PUT route and runs it even when no user
            // was removed.
            var removed = await store.DeleteUserAsync(username, ct);
            tokens.InvalidateUsers();
            license.Invalidate();
            await security.ChangedAsync(ct);
            return removed ? Results.NoContent() : Results.NotFound();
        });
    }

    /// <summary>Valida y canoniza un perfil recibido por la API.</summary>
    public static SecurityProfile Normalize(string id, ProfileRequest body)
    {
        // A null id becomes an empty string, which fails IdPattern.
        id = (id ?? "").Trim().ToLowerInvariant();
        if (!IdPattern().IsMatch(id))
            throw new ValidationException("id", "use solo minúsculas, números, - o _ (máx. 50)");
        if (string.IsNullOrWhiteSpace(body.Name))
            throw new ValidationException("name", "es obligatorio");

        var permissions = new List<string>();
        // Permissions.Canonical returns null for an unknown name, which becomes a validation error
        // listing every valid permission.
        foreach (var p in body.AppPermissions ?? [])
        {
            permissions.Add(Permissions.Canonical(p)
                ?? throw new ValidationException("appPermissions",
                    $"'{p}' no existe. Válidos: {string.Join(", ", Permissions.All)}"));
        }

        // Keys are lowercased before insertion, so two raw keys differing only in case land on the
        // same entry and the later one wins.
        var connections = new Dictionary<string, ConnectionRule>(StringComparer.OrdinalIgnoreCase);
        foreach (var (rawConn, connRule) in body.Connections ?? new Dictionary<string, ConnectionRule>())
        {
            var conn = rawConn.Trim().ToLowerInvariant();
            // "*" is accepted as a connection key alongside ids that match IdPattern.
            if (conn != "*" && !IdPattern().IsMatch(conn))
            {
                throw new ValidationException("connections",
                    $"'{rawConn}' no es un id de conexión válido (o \"*\" para todas)");
            }

            // Table keys are trimmed but keep their case. The case-insensitive dictionary makes a
            // repeated name with other casing overwrite the earlier entry.
            var tables = new Dictionary<string, TableRule>(StringComparer.OrdinalIgnoreCase);
            foreach (var (rawTable, tableRule) in connRule.Tables ?? new Dictionary<string, TableRule>())
            {
                var table = rawTable.Trim();
                // Requires a dot that is neither first nor last. "dbo.clientes" passes.
                // ".clientes", "dbo." and "clientes" fail. "a.b.c" also passes.
                if (table.IndexOf('.') <= 0 || table.EndsWith('.'))
                {
                    throw new ValidationException("connections",
                        $"la tabla '{rawTable}' debe escribirse como esquema.tabla");
                }
                // Columns with blank names are dropped. Column operations are limited to View and
                // Update, so naming any other operation fails.
                var columns = (tableRule.Columns ?? new Dictionary<string, ColumnRule>())
                    .Where(kv => kv.Key.Trim().Length > 0)
                    .ToDictionary(kv => kv.Key.Trim(),
                        kv => new ColumnRule
                        {
                            Operations = Ops(kv.Value.Operations, $"{conn} {table}.{kv.Key}",
                                DataOperation.View | DataOperation.Update)
                        },
                        StringComparer.OrdinalIgnoreCase);
                // Table-level operations may use any operation in DataOperation.All, the default
                // for Ops.
                tables[table] = new TableRule
                {
                    Operations = Ops(tableRule.Operations, $"{conn} {table}"),
                    Columns = columns,
                };
            }

            connections[conn] = new ConnectionRule
            {
                Operations = Ops(connRule.Operations, conn),
                Tables = tables,
            };
        }

        // User names are lowercased and deduplicated. Roles keep their casing, and Clean drops
        // repeats of a role ignoring case, keeping the first spelling.
        return new SecurityProfile
        {
            Id = id,
            Name = body.Name.Trim(),
            Description = string.IsNullOrWhiteSpace(body.Description) ? null : body.Description.Trim(),
            Roles = Clean(body.Roles),
            Users = Clean(body.Users).Select(u => u.ToLowerInvariant()).Distinct().ToList(),
            AppPermissions = permissions.Distinct().ToList(),
            Dashboards = Ops(body.Dashboards, "dashboards", DataOperation.DashboardAll, "dashboards"),
            Connections = connections,
        };
    }

    /// <summary>Valida nombres contra <see cref="DataOperations.Names"/> y los deja en su forma canónica.</summary>
    private static IReadOnlyList<string> Ops(
        IReadOnlyList<string>? names, string where,
        DataOperation allowed = DataOperation.All, string field = "connections")
    {
        // A null list yields an empty list. Each name is trimmed and looked up, and it must fall
        // inside allowed. Otherwise the error lists the names allowed permits.
        var flags = new List<string>();
        foreach (var raw in names ?? [])
        {
            if (!DataOperations.Names.TryGetValue(raw.Trim(), out var op) || !allowed.HasFlag(op))
            {
                throw new ValidationException(field,
                    $"operación '{raw}' no válida en {where}. Válidas: {string.Join(", ", DataOperations.ToNames(allowed))}");
            }
            // Stores the first name ToNames gives for the flag, so every accepted spelling of one
            // operation ends up as the same string.
            flags.Add(DataOperations.ToNames(op)[0]);
        }
        // Repeated names collapse to one after canonicalization.
        return flags.Distinct().ToList();
    }

    /// <summary>
    /// Trims each value, drops blanks and removes repeats ignoring case. The first spelling seen is
    /// kept.
    /// </summary>
    private static IReadOnlyList<string> Clean(IReadOnlyList<string>? values) =>
        (values ?? []).Select(v => v.Trim()).Where(v => v.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Allows 1 to 50 characters: a lowercase letter or digit first, then lowercase letters,
    /// digits, "_" or "-".
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9_-]{0,49}$")]
    private static partial Regex IdPattern();

    /// <summary>
    /// Allows 1 to 100 characters: a lowercase letter or digit first, then lowercase letters,
    /// digits, ".", "_", "@" or "-".
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9][a-z0-9._@-]{0,99}$")]
    private static partial Regex UsernamePattern();

    /// <summary>Usuario local que ve la API (Source dice dónde vive: <c>config</c> o <c>local</c>).</summary>
    public sealed record UserResponse(string Username, string? DisplayName, bool Active, string Source);

    /// <summary>Alta/edición de un usuario. La clave solo llega para cambiarla.</summary>
    public sealed record UserRequest(string? DisplayName, string? Password, bool? Active);

    /// <summary>Perfil escrito como llega: las operaciones son nombres legibles.</summary>
    public sealed record ProfileRequest(
        string Name,
        string? Description,
        IReadOnlyList<string>? Roles,
        IReadOnlyList<string>? Users,
        IReadOnlyList<string>? AppPermissions,
        IReadOnlyDictionary<string, ConnectionRule>? Connections,
        IReadOnlyList<string>? Dashboards = null);

    /// <summary>Catálogo de la seguridad para armar perfiles sin hardcodear cadenas en los clientes.</summary>
    public sealed record SecurityInfo(
        AuthMode Mode,
        IReadOnlyList<string> AppPermissions,
        IReadOnlyList<string> Operations,
        IReadOnlyList<string> AdminRoles,
        int MinPasswordLength);
}
