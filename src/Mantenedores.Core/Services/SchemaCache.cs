/*
 * Provides a cache that stores nothing, builds cache keys for connection schemas, and turns
 * schemas into camelCase JSON bytes and back. A key joins a format version, the lowercased
 * connection id and a hash of the engine, the schema list and the connection string with passwords
 * removed. Changing any of these gives a new key, while a password change alone does not.
 */
using Mantenedores.Core.Connections;
using Mantenedores.Core.Schema;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Mantenedores.Core.Services;

public sealed class NoSchemaCache : ISchemaCache
{
    /// <summary>
    /// Always a miss, so callers fall back to loading the schema themselves.
    /// </summary>
    public Task<DatabaseSchema?> GetAsync(string key, CancellationToken ct)
        => Task.FromResult<DatabaseSchema?>(null);

    public Task SetAsync(string key, DatabaseSchema schema, CancellationToken ct)
        => Task.CompletedTask;

    public Task RemoveAsync(string key, CancellationToken ct)
        => Task.CompletedTask;
}

public static class SchemaCacheKeys
{
    public const int Format = 1;

    public static string For(ConnectionDefinition def)
    {
        // A null Schemas list joins to "", so null and empty lists hash the same.
        var raw = $"{def.Engine}|{string.Join(",", def.Schemas ?? Array.Empty<string>())}|{WithoutSecrets(def.ConnectionString)}";
        // Keeps the first 16 hex characters (64 bits) of the SHA-256 digest, lowercased.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).Substring(0, 16).ToLowerInvariant();
        return $"schema:v{Format}:{def.Id.ToLowerInvariant()}:{hash}";
    }

    public static string WithoutSecrets(string connectionString)
    {
        // A string the builder cannot parse becomes "", so such connections differ only by engine
        // and schema list.
        try
        {
            var builder = new System.Data.Common.DbConnectionStringBuilder { ConnectionString = connectionString };
            // Keys are copied to a list first because removing entries while enumerating
            // builder.Keys would change the collection mid-loop; any key containing "password" in
            // any case, or exactly "pwd", is dropped.
            foreach (var key in builder.Keys.Cast<string>().ToList())
                if (key.Contains("password", StringComparison.OrdinalIgnoreCase) ||
                    key.Equals("pwd", StringComparison.OrdinalIgnoreCase))
                    builder.Remove(key);
            return builder.ConnectionString;
        }
        catch (ArgumentException) { return ""; }
    }
}

public static class SchemaJson
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public static byte[] Serialize(DatabaseSchema schema) =>
        JsonSerializer.SerializeToUtf8Bytes(schema, Options);

    public static DatabaseSchema? Deserialize(ReadOnlySpan<byte> json) =>
        JsonSerializer.Deserialize<DatabaseSchema>(json, Options);
}
