/*
 * Stores security profiles and local users in the metadata database through Dapper, and each call
 * opens its own connection from MetadataDatabase. A profile is kept whole as JSON in the settings
 * column, with its id and name also copied into their own columns. Users map column by column
 * through UserRow. Every id and username goes through Normalize before reaching SQL, so reads,
 * writes and deletes agree on one key. Each save runs an UPDATE, then an INSERT only when no row
 * was touched, both in one transaction.
 */
using System.Text.Json;

using Dapper;

using Mantenedores.Core.Security;

namespace Mantenedores.Metadata;

/// <summary>
/// Perfiles de seguridad y usuarios locales guardados en la base de metadatos.
/// </summary>
public sealed class SqlSecurityStore : ISecurityStore
{
    /// <summary>Todas las propiedades, camelCase.</summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly MetadataDatabase db;

    public SqlSecurityStore(MetadataDatabase db) => this.db = db;

    public async Task<IReadOnlyList<SecurityProfile>> ListProfilesAsync(CancellationToken ct)
    {
        await using var conn = await db.OpenAsync(ct);
        var rows = await conn.QueryAsync<string>(
            new CommandDefinition("SELECT settings FROM mnt_profile ORDER BY name", cancellationToken: ct));
        // Only the settings column is read, so the JSON alone must rebuild the profile, and the
        // name column serves just the ORDER BY.
        return rows.Select(r => JsonSerializer.Deserialize<SecurityProfile>(r, Json)!).ToList();
    }

    public async Task SaveProfileAsync(SecurityProfile profile, string user, CancellationToken ct)
    {
        // Los id se guardan normalizados para que no puedan quedar dos perfiles que solo se
        // distinguen por el caso.
        profile = profile with { Id = Normalize(profile.Id) };
        // The settings JSON is serialized after the id is normalized, so the JSON and the id
        // column hold the same key: " Admins " becomes "admins" in both.
        var args = new
        {
            id = profile.Id,
            name = profile.Name,
            settings = JsonSerializer.Serialize(profile, Json),
            now = DateTimeOffset.UtcNow, // actualizado SIEMPRE que se guarde el perfil
            user
        };

        await using var conn = await db.OpenAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        var n = await conn.ExecuteAsync(
            new CommandDefinition(
                "UPDATE mnt_profile SET name = @name, settings = @settings, updated_at = @now, updated_by = @user WHERE id = @id",
                args, tx, cancellationToken: ct));
        // Zero rows updated means no profile has this id yet, so it is inserted. If the INSERT
        // throws, the transaction is disposed uncommitted and nothing is written.
        if (n == 0)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO mnt_profile (id, name, settings, updated_at, updated_by) VALUES (@id, @name, @settings, @now, @user)",
                args, tx, cancellationToken: ct));
        }

        await tx.CommitAsync(ct);
    }

    public async Task<bool> DeleteProfileAsync(string id, CancellationToken ct)
    {
        await using var conn = await db.OpenAsync(ct);
        var n = await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM mnt_profile WHERE id = @id", new { id = Normalize(id) }, cancellationToken: ct));
        // False means no row matched the normalized id.
        return n > 0;
    }

    public async Task<IReadOnlyList<LocalUser>> ListUsersAsync(CancellationToken ct)
    {
        await using var conn = await db.OpenAsync(ct);
        // The column aliases map the snake_case columns onto UserRow's property names for Dapper.
        var rows = await conn.QueryAsync<UserRow>(
            new CommandDefinition("SELECT username AS Username, display_name AS DisplayName, password_hash AS PasswordHash, active AS Active FROM mnt_user ORDER BY username", cancellationToken: ct));
        return rows.Select(ToUser).ToList();
    }

    public async Task<LocalUser?> GetUserAsync(string username, CancellationToken ct)
    {
        await using var conn = await db.OpenAsync(ct);
        var row = await conn.QuerySingleOrDefaultAsync<UserRow>(
            new CommandDefinition("SELECT username AS Username, display_name AS DisplayName, password_hash AS PasswordHash, active AS Active FROM mnt_user WHERE username = @u",
                new { u = Normalize(username) }, cancellationToken: ct));
        // QuerySingleOrDefault yields null when no user matches. The username is normalized first,
        // so "Admin" and " admin" find the same row.
        return row is null ? null : ToUser(row);
    }

    public async Task SaveUserAsync(LocalUser user, CancellationToken ct)
    {
        // The password hash is written as received, and updated_at is refreshed on every save.
        // Unlike profiles, users record no updated_by.
        var args = new
        {
            u = Normalize(user.Username),
            d = user.DisplayName,
            h = user.PasswordHash,
            a = user.Active,
            now = DateTimeOffset.UtcNow
        };

        await using var conn = await db.OpenAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        var n = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE mnt_user SET display_name = @d, password_hash = @h, active = @a, updated_at = @now WHERE username = @u",
            args, tx, cancellationToken: ct));
        if (n == 0)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO mnt_user (username, display_name, password_hash, active, updated_at) VALUES (@u, @d, @h, @a, @now)",
                args, tx, cancellationToken: ct));
        }

        await tx.CommitAsync(ct);
    }

    public async Task<bool> DeleteUserAsync(string username, CancellationToken ct)
    {
        await using var conn = await db.OpenAsync(ct);
        var n = await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM mnt_user WHERE username = @u", new { u = Normalize(username) }, cancellationToken: ct));
        return n > 0;
    }

    /// <summary>
    /// Trims and lowercases with the invariant culture, so the key does not depend on the server's
    /// locale: " Admin " becomes "admin".
    /// </summary>
    private static string Normalize(string s) => s.Trim().ToLowerInvariant();

    /// <summary>
    /// Convert.ToBoolean turns whatever the provider returned into a bool: true or false pass
    /// through, an integer 0 becomes false and any other integer becomes true.
    /// </summary>
    private static LocalUser ToUser(UserRow r) => new()
    {
        Username = r.Username, DisplayName = r.DisplayName!, PasswordHash = r.PasswordHash,
        Active = Convert.ToBoolean(r.Active)
    };

    private sealed class UserRow
    {
        public string Username { get; set; } = "";
        public string? DisplayName { get; set; }
        public string PasswordHash { get; set; } = "";
        /// <summary>
        /// This is typed as object because providers return the active flag as different types, and
        /// ToUser converts it.
        /// </summary>
        public object Active { get; set; } = true;
    }
}
