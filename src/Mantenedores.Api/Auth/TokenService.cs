/*
 * Signs JWTs with HMAC-SHA256 and checks credentials, first against users listed in the options
 * and then against the security store. It also answers whether a store user is still active,
 * caching each answer for ten seconds. Users from the options never touch the store and always
 * count as active. InvalidateUsers drops the cache so the next check reads the store again.
 */
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Mantenedores.Core.Security;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace Mantenedores.Api.Auth;

public sealed class TokenService
{
    // El estado activo de un usuario de la tabla se consulta en cada petición
    // con una caché de esta duración; "desactivar" revoca en ≤ este periodo.
    private static readonly TimeSpan ActiveTtl = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Keys are trimmed, lower-cased usernames, so "Ana " and "ana" share one entry. Each entry
    /// holds when it was looked up and the result.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTimeOffset At, bool Active)> _active = new();

    private readonly IOptions<AuthOptions> _options;
    private readonly ISecurityStore _store;

    public TokenService(IOptions<AuthOptions> options, ISecurityStore store)
    {
        _options = options;
        _store = store;
    }

    public static SymmetricSecurityKey SigningKey(string key) =>
        new(Encoding.UTF8.GetBytes(key));

    public (string Token, DateTime Expires) Issue(AuthUser user)
    {
        var cfg = _options.Value;
        // The expiry is in UTC and comes from TokenMinutes; for example, 30 gives half an hour
        // from issue.
        var expires = DateTime.UtcNow.AddMinutes(cfg.TokenMinutes);

        var claims = new List<Claim>
        {
            new(JwtRegisteredClaimNames.Sub, user.Username),
            new("preferred_username", user.Username)
        };
        // Each role becomes its own "role" claim.
        claims.AddRange(user.Roles.Select(r => new Claim("role", r)));

        var token = new JwtSecurityToken(
            issuer: cfg.Issuer,
            audience: cfg.Issuer,
            claims: claims,
            expires: expires,
            signingCredentials: new SigningCredentials(SigningKey(cfg.JwtKey),
                SecurityAlgorithms.HmacSha256));

        return (new JwtSecurityTokenHandler().WriteToken(token), expires);
    }

    // Un usuario de configuración gana; si no, la tabla local.
    public async Task<AuthUser?> ValidateAsync(string username, string password,
        CancellationToken ct)
    {
        username = username.Trim();
        // If a configured user has this name, a wrong password returns null without falling back
        // to the store.
        var config = ConfigUser(username);
        if (config is not null)
            return PasswordHasher.Verify(password, config.PasswordHash) ? config : null;

        var local = await _store.GetUserAsync(username, ct);
        // With no stored user, the password is still checked against DummyHash, so a missing name
        // costs about the same hashing work as a wrong password. Inactive users are rejected even
        // with the right password, and the returned user carries no roles.
        var ok = PasswordHasher.Verify(password, local?.PasswordHash ?? DummyHash);
        return ok && local is { Active: true } ? new AuthUser { Username = local.Username } : null;
    }

    /// <summary>
    /// Created once from a random GUID, so no real password is expected to match it.
    /// </summary>
    private static readonly string DummyHash = PasswordHasher.Hash(Guid.NewGuid().ToString());

    // Un usuario de configuración se considera siempre activo.
    public async Task<bool> IsActiveAsync(string username, CancellationToken ct)
    {
        if (ConfigUser(username) is not null) return true;

        var key = username.Trim().ToLowerInvariant();
        // A cached answer is reused while it is younger than ActiveTtl; one read at second 0
        // serves calls until second 10.
        if (_active.TryGetValue(key, out var hit) &&
            DateTimeOffset.UtcNow - hit.At < ActiveTtl)
            return hit.Active;

        var u = await _store.GetUserAsync(username, ct);
        // An unknown user is cached as inactive.
        var active = u?.Active == true;
        _active[key] = (DateTimeOffset.UtcNow, active);
        return active;
    }

    public void InvalidateUsers() => _active.Clear();

    public bool IsConfigUser(string username) => ConfigUser(username) is not null;
    /// <summary>
    /// Returns an empty list for anyone who is not a configured user.
    /// </summary>
    public IReadOnlyList<string> RolesOf(string username) =>
        ConfigUser(username)?.Roles ?? [];

    private AuthUser? ConfigUser(string username) =>
        _options.Value.Users.FirstOrDefault(u =>
            string.Equals(u.Username, username.Trim(), StringComparison.OrdinalIgnoreCase));
}

public enum AuthMode { Local, Jwt }
