/*
 * Keeps one schema snapshot per connection id in mnt_schema_snapshot, serialized to JSON by
 * SnapshotJson and read back with when and by whom it was taken. Connection ids are trimmed and
 * lowercased before every query. A save updates the existing row, or inserts one, inside a single
 * transaction. ParseDate turns taken_at back into a DateTimeOffset whichever type the provider
 * returns.
 */
using Dapper;

using Mantenedores.Core.Schema;

namespace Mantenedores.Metadata;

/// <summary>
/// Instantáneas del diccionario guardadas como JSON en la base de metadatos, una por conexión
/// (<c>connection_id</c>): serializar la estructura en vez de colgarla de tablas relacionadas
/// deja las instantáneas iguales en los tres motores.
/// </summary>
public sealed class SqlSnapshotStore : ISchemaSnapshotStore
{
    private readonly MetadataDatabase db;

    public SqlSnapshotStore(MetadataDatabase db) => this.db = db;

    public async Task<StoredSnapshot?> GetAsync(string connectionId, CancellationToken ct)
    {
        await using var conn = await db.OpenAsync(ct);
        var row = await conn.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(
            "SELECT snapshot AS Snapshot, taken_at AS TakenAt, taken_by AS TakenBy FROM mnt_schema_snapshot WHERE connection_id = @id",
            new { id = Normalize(connectionId) }, cancellationToken: ct));

        // A missing row yields null rather than an empty snapshot.
        return row is null
            ? null
            : new StoredSnapshot(SnapshotJson.Deserialize(row.Snapshot), ParseDate(row.TakenAt), row.TakenBy);
    }

    public async Task SaveAsync(string connectionId, SchemaSnapshot snapshot, string? user, CancellationToken ct)
    {
        var args = new
        {
            id = Normalize(connectionId),
            snapshot = SnapshotJson.Serialize(snapshot),
            now = DateTimeOffset.UtcNow,
            user
        };

        await using var conn = await db.OpenAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // taken_at and taken_by are overwritten on each save, so they describe the latest
        // snapshot.
        var n = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE mnt_schema_snapshot SET snapshot = @snapshot, taken_at = @now, taken_by = @user WHERE connection_id = @id",
            args, tx, cancellationToken: ct));
        if (n == 0)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO mnt_schema_snapshot (connection_id, snapshot, taken_at, taken_by) VALUES (@id, @snapshot, @now, @user)",
                args, tx, cancellationToken: ct));
        }

        await tx.CommitAsync(ct);
    }

    public async Task DeleteAsync(string connectionId, CancellationToken ct)
    {
        await using var conn = await db.OpenAsync(ct);
        // Deleting an id that has no snapshot is not an error, because the affected row count is
        // ignored.
        await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM mnt_schema_snapshot WHERE connection_id = @id",
            new { id = Normalize(connectionId) }, cancellationToken: ct));
    }

    private static string Normalize(string id) => id.Trim().ToLowerInvariant();

    /// <summary>
    /// A DateTime is stamped as UTC rather than converted, so a value read back with no kind keeps
    /// its clock time at offset zero. Any other type throws.
    /// </summary>
    private static DateTimeOffset ParseDate(object value) => value switch
    {
        DateTimeOffset d => d,
        DateTime dt => new DateTimeOffset(DateTime.SpecifyKind(dt, DateTimeKind.Utc)),

        // SQLite no tiene más fechas que cadenas.
        string s => DateTimeOffset.Parse(s, System.Globalization.CultureInfo.InvariantCulture),
        _ => throw new InvalidOperationException($"Fecha inesperada: {value}")
    };

    private sealed class Row
    {
        public string Snapshot { get; set; } = "";
        /// <summary>
        /// This is typed as object because taken_at comes back as a different type per provider,
        /// and ParseDate handles each one.
        /// </summary>
        public object TakenAt { get; set; } = "";
        public string? TakenBy { get; set; }
    }
}

/// <summary>JSON de la instantánea.</summary>
internal static class SnapshotJson
{
    /// <summary>
    /// Web defaults write camelCase names and read them back case-insensitively.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Options = new(System.Text.Json.JsonSerializerDefaults.Web);

    public static string Serialize(SchemaSnapshot s) => System.Text.Json.JsonSerializer.Serialize(s, Options);

    /// <summary>
    /// JSON holding the literal null deserializes to null, which becomes a snapshot with no tables.
    /// </summary>
    public static SchemaSnapshot Deserialize(string json)
        => System.Text.Json.JsonSerializer.Deserialize<SchemaSnapshot>(json, Options) ?? new SchemaSnapshot(Array.Empty<SnapshotTable>());
}
