/*
 * Defines dashboard persistence keyed by Id, with two implementations. One holds nothing, returns
 * empty or null on reads and refuses saves. The other keeps dashboards in a concurrent dictionary
 * that lives only as long as the process.
 */
using System.Collections.Concurrent;

namespace Mantenedores.Core.Dashboards;

/// <summary>Persistencia de tableros.</summary>
public interface IDashboardStore
{
    Task<IReadOnlyList<Dashboard>> ListAsync(CancellationToken ct);

    Task<Dashboard?> GetAsync(string id, CancellationToken ct);
    Task SaveAsync(Dashboard dashboard, CancellationToken ct);
    Task<bool> DeleteAsync(string id, CancellationToken ct);
}

/// <summary>Sin almacén configurado: nada que listar y nada que guardar.</summary>
public sealed class NoDashboardStore : IDashboardStore
{
    public Task<IReadOnlyList<Dashboard>> ListAsync(CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<Dashboard>>([]);

    public Task<Dashboard?> GetAsync(string id, CancellationToken ct) =>
        Task.FromResult<Dashboard?>(null);

    /// <summary>
    /// The expression-bodied throw raises NotSupportedException as soon as SaveAsync is called,
    /// instead of returning a faulted task.
    /// </summary>
    public Task SaveAsync(Dashboard dashboard, CancellationToken ct) =>
        throw new NotSupportedException("Este almacén no guarda dashboards.");

    public Task<bool> DeleteAsync(string id, CancellationToken ct) =>
        Task.FromResult(false);
}

/// <summary>Almacén en memoria (efímero).</summary>
public sealed class InMemoryDashboardStore : IDashboardStore
{
    private readonly ConcurrentDictionary<string, Dashboard> _items = new();

    public Task<IReadOnlyList<Dashboard>> ListAsync(CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<Dashboard>>(
            _items.Values.OrderBy(d => d.CreatedAt).ThenBy(d => d.Id).ToList());

    public Task<Dashboard?> GetAsync(string id, CancellationToken ct) =>
        Task.FromResult(_items.GetValueOrDefault(id));

    public Task SaveAsync(Dashboard dashboard, CancellationToken ct)
    {
        // The indexer inserts or replaces, so saving an existing Id overwrites the whole dashboard
        // and the last write wins.
        _items[dashboard.Id] = dashboard;
        return Task.CompletedTask;
    }

    public Task<bool> DeleteAsync(string id, CancellationToken ct) =>
        Task.FromResult(_items.TryRemove(id, out _));
}
