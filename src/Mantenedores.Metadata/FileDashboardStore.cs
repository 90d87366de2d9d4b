/*
 * Keeps dashboards as one JSON list in a file. Reads load the whole list and filter or sort it in
 * memory. Saves and deletes pass a callback to the file wrapper that takes the current list and
 * returns the list to store.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Mantenedores.Core.Dashboards;

namespace Mantenedores.Metadata;

/// <summary>Store de dashboards sobre un archivo JSON compartido.</summary>
public sealed class FileDashboardStore : IDashboardStore
{
    private readonly JsonListFile<Dashboard> _file;

    public FileDashboardStore(string path)
    {
        _file = new JsonListFile<Dashboard>(path, DashboardJson.Options);
    }

    /// <summary>
    /// Ordinal comparison on Id breaks ties between equal creation times the same way regardless of
    /// culture.
    /// </summary>
    public async Task<IReadOnlyList<Dashboard>> ListAsync(CancellationToken ct)
        => (await _file.ReadAsync(ct))
            .OrderBy(d => d.CreatedAt)
            .ThenBy(d => d.Id, System.StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// The Id match is exact and case-sensitive, and a missing id yields null.
    /// </summary>
    public async Task<Dashboard?> GetAsync(string id, CancellationToken ct)
        => (await _file.ReadAsync(ct)).FirstOrDefault(d => d.Id == id);

    public Task SaveAsync(Dashboard dashboard, CancellationToken ct)
        => _file.UpdateAsync(list =>
        {
            var next = new List<Dashboard>();
            // Dropping any entry with the same Id before appending makes this an upsert. A resaved
            // dashboard moves to the end of the stored list, which the sort in ListAsync hides.
            next.AddRange(list.Where(d => d.Id != dashboard.Id));
            next.Add(dashboard);
            return next;
        }, ct);

    public async Task<bool> DeleteAsync(string id, CancellationToken ct)
    {
        bool found = false;
        await _file.UpdateAsync(list =>
        {
            // found is set inside the callback and read only after UpdateAsync is awaited.
            found = list.Any(d => d.Id == id);
            return list.Where(d => d.Id != id).ToList();
        }, ct);
        return found;
    }
}
