/*
 * Keeps embedded apps as a JSON list in a file, filtering and sorting in memory on reads. Saves
 * and deletes rewrite the list through an update callback.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Mantenedores.Core.Embed;

namespace Mantenedores.Metadata;

/// <summary>Store de apps embebidas sobre el archivo JSON compartido.</summary>
public sealed class FileEmbedAppStore : IEmbedAppStore
{
    private readonly JsonListFile<EmbedApp> _file;

    public FileEmbedAppStore(string path)
    {
        // The web defaults give camelCase property names and case-insensitive reading, the same
        // settings SqlEmbedAppStore uses.
        _file = new JsonListFile<EmbedApp>(path, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
    }

    /// <summary>
    /// Ties on CreatedAt are ordered by Id with an ordinal comparison.
    /// </summary>
    public async Task<IReadOnlyList<EmbedApp>> ListAsync(CancellationToken ct)
        => (await _file.ReadAsync(ct))
            .OrderBy(a => a.CreatedAt)
            .ThenBy(a => a.Id, System.StringComparer.Ordinal)
            .ToList();

    public Task SaveAsync(EmbedApp app, CancellationToken ct)
        => _file.UpdateAsync(list =>
        {
            var next = new List<EmbedApp>();
            // Removing the old entry with the same Id first means a save either replaces an app or
            // adds it, never duplicates it.
            next.AddRange(list.Where(a => a.Id != app.Id));
            next.Add(app);
            return next;
        }, ct);

    public async Task<bool> DeleteAsync(string id, CancellationToken ct)
    {
        bool found = false;
        await _file.UpdateAsync(list =>
        {
            // An id that is not present leaves the list contents unchanged and makes the method
            // return false.
            found = list.Any(a => a.Id == id);
            return list.Where(a => a.Id != id).ToList();
        }, ct);
        return found;
    }
}
