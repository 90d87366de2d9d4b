using Mantenedores.Core.Schema;

namespace Mantenedores.Core.Overrides;

/// <summary>Persistence for schema overrides, per host connection.</summary>
public interface IOverrideStore
{
    /// <summary>All overrides of a connection as (schema, table) → value.</summary>
    Task<IReadOnlyDictionary<(string Schema, string Table), TableOverride>> ListAsync(string connectionId, CancellationToken ct);

    /// <summary>
    /// Keyed by connection, schema and table, matching the ListAsync dictionary key. The user may
    /// be null.
    /// </summary>
    Task SaveAsync(string connectionId, string schema, string table, TableOverride value, string? user, CancellationToken ct);

    /// <summary>Deletes one table override — true if it existed.</summary>
    Task<bool> DeleteAsync(string connectionId, string schema, string table, CancellationToken ct);

    /// <summary>
    /// Removes every override of a connection outright — tables and per-column.
    /// </summary>
    Task DeleteAllAsync(string connectionId, CancellationToken ct);
}
