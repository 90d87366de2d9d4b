/*
 * Declares the storage contract for admin-managed connection definitions: list them all, fetch,
 * save, or delete one by id.
 */
namespace Mantenedores.Core.Connections;

/// <summary>Persistence for admin-managed database connections.</summary>
public interface IConnectionStore
{
    Task<IReadOnlyList<ConnectionDefinition>> ListAsync(CancellationToken ct);

    /// <summary>
    /// The result is nullable, so callers must handle an id with no connection.
    /// </summary>
    Task<ConnectionDefinition?> GetAsync(string id, CancellationToken ct);

    Task SaveAsync(ConnectionDefinition connection, CancellationToken ct);

    Task<bool> DeleteAsync(string id, CancellationToken ct);
}
