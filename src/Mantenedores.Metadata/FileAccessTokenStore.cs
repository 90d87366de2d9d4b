/*
 * Keeps access tokens in a JSON list file through JsonListFile, which serializes every change
 * under its lock. Lookups read the whole file without the lock and filter in memory, comparing
 * owners case-insensitively.
 */
using System.Collections.Generic;
using Mantenedores.Core.Security;

namespace Mantenedores.Metadata;

public sealed class FileAccessTokenStore : IAccessTokenStore
{
    private readonly JsonListFile<AccessToken> _file;

    public FileAccessTokenStore(string path) => _file = new JsonListFile<AccessToken>(path);

    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    public async Task<IReadOnlyList<AccessToken>> ListAsync(string? owner, CancellationToken ct)
    {
        var all = await _file.ReadAsync(ct);
        // A null owner disables the owner filter and returns every token.
        return all.Where(t => owner is null || Same(t.Owner, owner)).ToList();
    }

    public async Task<AccessToken?> FindByHashAsync(string hash, CancellationToken ct)
    {
        var all = await _file.ReadAsync(ct);
        return all.FirstOrDefault(t => t.Hash == hash);
    }

    /// <summary>
    /// Appends the token without checking for an existing Id.
    /// </summary>
    public Task SaveAsync(AccessToken token, CancellationToken ct) =>
        _file.UpdateAsync(l => [.. l, token], ct);

    public async Task<bool> DeleteAsync(string id, string? owner, CancellationToken ct)
    {
        var removed = false;
        await _file.UpdateAsync(l =>
        {
            // The flag is set inside the update callback. The file is rewritten even when no token
            // matched.
            removed = l.RemoveAll(t => t.Id == id && (owner is null || Same(t.Owner, owner))) > 0;
            return l;
        }, ct);
        return removed;
    }

    public Task TouchAsync(string id, DateTimeOffset at, CancellationToken ct) =>
        _file.UpdateAsync(
            l => l.Select(t => t.Id == id ? t with { LastUsedAt = at } : t).ToList(), ct);
}
