/*
 * Keeps change proposals in a JSON list file through JsonListFile. Queries read the whole file and
 * filter by connection, status and id in memory.
 */
using System.Collections.Generic;
using Mantenedores.Core.Overrides;

namespace Mantenedores.Metadata;

/// <summary>
/// Propuestas de cambio persistidas en un archivo JSON.
/// </summary>
public sealed class FileProposalStore : IProposalStore
{
    private readonly JsonListFile<OverrideProposal> _file;

    public FileProposalStore(string path) => _file = new JsonListFile<OverrideProposal>(path);

    public async Task<IReadOnlyList<OverrideProposal>> ListAsync(string connection, string? status, CancellationToken ct)
    {
        var proposals = await _file.ReadAsync(ct);
        return proposals
            .Where(p => string.Equals(p.Connection, connection, StringComparison.OrdinalIgnoreCase)
                && (status is null || p.Status == status))
            .OrderBy(p => p.CreatedAt)
            .ToList();
    }

    public async Task<OverrideProposal?> GetAsync(string id, CancellationToken ct)
    {
        var proposals = await _file.ReadAsync(ct);
        return proposals.FirstOrDefault(p => p.Id == id);
    }

    public Task SaveAsync(OverrideProposal proposal, CancellationToken ct) =>
        _file.UpdateAsync(loaded =>
        {
            // Saving drops any proposal with the same Id and appends the new one at the end, so an
            // update works as an upsert.
            var all = new List<OverrideProposal>();
            all.AddRange(loaded.Where(p => p.Id != proposal.Id));
            all.Add(proposal);
            return all;
        }, ct);

    public Task DeleteAllAsync(string connection, CancellationToken ct) =>
        _file.UpdateAsync(loaded => loaded.Where(p => !string.Equals(p.Connection, connection, StringComparison.OrdinalIgnoreCase)).ToList(), ct);
}
