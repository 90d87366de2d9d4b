/*
 * Persists connection definitions in mnt_connection, encrypting each connection string with an
 * ASP.NET Core data protector on save and decrypting it in ToDefinition on read. Ids pass through
 * Normalize on every lookup, save and delete, so they match trimmed and lower-cased. SaveAsync is
 * an upsert: it updates by id inside a transaction and inserts only when no row was changed.
 * Schemas are stored as a JSON array and AllowSamples as 0 or 1.
 */
using System.Text.Json;
using Dapper;
using Mantenedores.Core.Connections;
using Mantenedores.Core.Providers;
using Microsoft.AspNetCore.DataProtection;

namespace Mantenedores.Metadata;

/// <summary>Connection catalog stored in the meta database.</summary>
public sealed class SqlConnectionStore(MetadataDatabase db, IDataProtectionProvider dataProtection)
    : IConnectionStore
{
    /// <summary>
    /// Data protection ties protected values to this purpose string; strings protected under one
    /// purpose cannot be unprotected under another, so changing it leaves stored connection strings
    /// unreadable.
    /// </summary>
    public const string ProtectorPurpose = "Mantenedores.ConnectionStrings.v1";
    private readonly IDataProtector _protector = dataProtection.CreateProtector(ProtectorPurpose);

    public async Task<IReadOnlyList<ConnectionDefinition>> ListAsync(CancellationToken ct)
    {
        await using var conn = await db.OpenAsync(ct);
        var rows = await conn.QueryAsync<Row>(new CommandDefinition(
            "SELECT id AS Id, name AS Name, engine AS Engine, protected_connection_string AS Protected, " +
            "schemas AS Schemas, allow_samples AS AllowSamples FROM mnt_connection ORDER BY id",
            cancellationToken: ct));
        return rows.Select(ToDefinition).ToList();
    }

    public async Task<ConnectionDefinition?> GetAsync(string id, CancellationToken ct)
    {
        await using var conn = await db.OpenAsync(ct);
        var row = await conn.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(
            "SELECT id AS Id, name AS Name, engine AS Engine, protected_connection_string AS Protected, " +
            "schemas AS Schemas, allow_samples AS AllowSamples FROM mnt_connection WHERE id = @id",
            new { id = Normalize(id) }, cancellationToken: ct));
        // Returns null when no row has the normalized id.
        return row is null ? null : ToDefinition(row);
    }

    public async Task SaveAsync(ConnectionDefinition connection, CancellationToken ct)
    {
        // Only an explicit false stores 0 for samples; any other value stores 1.
        var args = new
        {
            id = Normalize(connection.Id),
            name = connection.Name,
            engine = connection.Engine.ToString(),
            prot = _protector.Protect(connection.ConnectionString),
            schemas = JsonSerializer.Serialize(connection.Schemas),
            samples = connection.AllowSamples is false ? 0 : 1,
            now = DateTimeOffset.UtcNow
        };
        await using var conn = await db.OpenAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        // The same argument object feeds the update and the fallback insert, so both write
        // identical values and timestamps.
        var updated = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE mnt_connection SET name = @name, engine = @engine, protected_connection_string = @prot, " +
            "schemas = @schemas, allow_samples = @samples, updated_at = @now WHERE id = @id", args, tx, cancellationToken: ct));
        if (updated == 0)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO mnt_connection (id, name, engine, protected_connection_string, schemas, allow_samples, created_at, updated_at) " +
                "VALUES (@id, @name, @engine, @prot, @schemas, @samples, @now, @now)",
                args, tx, cancellationToken: ct));
        }
        await tx.CommitAsync(ct);
    }

    public async Task<bool> DeleteAsync(string id, CancellationToken ct)
    {
        await using var conn = await db.OpenAsync(ct);
        var deleted = await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM mnt_connection WHERE id = @id", new { id = Normalize(id) },
            cancellationToken: ct));
        // True only when a row with the normalized id existed.
        return deleted > 0;
    }

    public async Task<bool> IsEmptyAsync(CancellationToken ct)
    {
        await using var conn = await db.OpenAsync(ct);
        var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM mnt_connection", cancellationToken: ct));
        return count == 0;
    }

    // Store ids lower-cased so lookups stay case-insensitive on every provider.
    private static string Normalize(string id) => id.Trim().ToLowerInvariant();

    /// <summary>
    /// Unprotect throws if the current key ring cannot decrypt the stored value; a null JSON
    /// schemas value becomes an empty list and any non-zero AllowSamples reads as true.
    /// </summary>
    private ConnectionDefinition ToDefinition(Row r) => new()
    {
        Id = r.Id,
        Name = r.Name,
        Engine = DatabaseEngine.Parse(r.Engine),
        ConnectionString = _protector.Unprotect(r.Protected),
        Schemas = JsonSerializer.Deserialize<List<string>>(r.Schemas) ?? [],
        AllowSamples = r.AllowSamples != 0
    };

    private sealed class Row
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Engine { get; set; } = "";
        public string Protected { get; set; } = "";
        public string Schemas { get; set; } = "[]";
        /// <summary>
        /// Read as a 0/1 integer; ToDefinition treats any non-zero value as true.
        /// </summary>
        public long AllowSamples { get; set; }
    }
}
