using System.Collections.Concurrent;

namespace Mantenedores.Core.Embed;

/// <summary>
/// Implementación en RAM de <see cref="IEmbedAppStore"/> — para tests y desarrollo.
/// No sobrevive al reinicio, así que no sirve de producción.
/// </summary>
public sealed class InMemoryEmbedAppStore : IEmbedAppStore
{
    /// <summary>
    /// Keyed by Id with ordinal, case-sensitive comparison, so Ids differing only in case are
    /// separate apps.
    /// </summary>
    private readonly ConcurrentDictionary<string, EmbedApp> _items = new();

    /// <summary>
    /// Ties on CreatedAt are broken by Id, so the order is stable. The result is a copied list.
    /// </summary>
    public Task<IReadOnlyList<EmbedApp>> ListAsync(CancellationToken ct)
        => Task.FromResult<IReadOnlyList<EmbedApp>>(
            _items.Values.OrderBy(a => a.CreatedAt).ThenBy(a => a.Id, StringComparer.Ordinal).ToList());

    public Task SaveAsync(EmbedApp app, CancellationToken ct)
    {
        // Upsert: saving an existing Id replaces the whole app.
        _items[app.Id] = app;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns false when the Id was not there.
    /// </summary>
    public Task<bool> DeleteAsync(string id, CancellationToken ct)
        => Task.FromResult(_items.TryRemove(id, out _));
}
