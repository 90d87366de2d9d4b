namespace Mantenedores.Core.Schema;

/// <summary>Persistence for schema snapshots, per host connection.</summary>
public interface ISchemaSnapshotStore
{
    /// <summary>The stored snapshot of a connection, or null if none exists.</summary>
    Task<StoredSnapshot?> GetAsync(string connectionId, CancellationToken ct);

    /// <summary>Stores a new snapshot version for a connection.</summary>
    Task SaveAsync(string connectionId, SchemaSnapshot snapshot, string? user, CancellationToken ct);

    /// <summary>Clears a connection's snapshot back to none yet.</summary>
    Task DeleteAsync(string connectionId, CancellationToken ct);
}
