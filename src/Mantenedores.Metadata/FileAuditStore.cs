/*
 * Keeps the audit log as a JSON Lines file, one serialized AuditEntry per line, and assigns
 * sequential ids on write. Writes, purges and reads all take the same one-slot semaphore, so
 * appends, rewrites and queries within this instance never overlap. Queries load the whole file,
 * then filter and page in memory.
 */
using System.Collections.Generic;
using System.Text.Json;
using Mantenedores.Core.Audit;

namespace Mantenedores.Metadata;

public sealed class FileAuditStore : IAuditStore
{
    private readonly string _path;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public FileAuditStore(string path)
    {
        _path = path;
        // Garantiza que el directorio exista.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
    }

    public async Task WriteAsync(IReadOnlyList<AuditEntry> entries, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            // ReadAsync is called directly because the semaphore is already held and SemaphoreSlim
            // is not reentrant; going through ReadLockedAsync here would wait forever.
            var existing = await ReadAsync(ct);
            // The next id is the highest stored id plus one, or 1 for an empty file through
            // DefaultIfEmpty. With ids 1 to 5 stored, two new entries get 6 and 7.
            long next = existing.DefaultIfEmpty().Max(e => e?.Id ?? 0) + 1;
            var lines = entries.Select(e => JsonSerializer.Serialize(e with { Id = next++ }, Json));
            await File.AppendAllLinesAsync(_path, lines, ct);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<AuditPage> QueryAsync(AuditQuery q, CancellationToken ct)
    {
        var all = await ReadLockedAsync(ct);
        // A null filter matches anything. String filters compare ordinally, so case matters.
        static bool Eq(string? a, string? b) => a is null || string.Equals(a, b, StringComparison.Ordinal);
        var filtered = all
            .Where(e => Eq(q.Connection, e.Connection) && Eq(q.Schema, e.Schema) && Eq(q.Table, e.Table)
                && (q.RowKey is null || q.RowKey == e.RowKey)
                && (q.User is null || q.User == e.User)
                && (q.Operation is null || q.Operation == e.Operation)
                && (q.From is null || e.At >= q.From)
                && (q.To is null || e.At < q.To)
                && AuditAccess.Allows(q, e))
            .OrderByDescending(e => e.Id)
            .ToList();

        // PageSize 500 and Page 0 become a size of 200 and page 1, which skips nothing. The total
        // count is taken before paging.
        int size = Math.Clamp(q.PageSize, 1, 200);
        int pageNo = Math.Max(q.Page, 1);
        var page = filtered.Skip((pageNo - 1) * size).Take(size).ToList();
        return new AuditPage(page, filtered.Count, pageNo, size);
    }

    public async Task<IReadOnlyList<AuditTable>> TablesAsync(CancellationToken ct)
    {
        var all = await ReadLockedAsync(ct);
        return all.Select(e => new AuditTable(e.Connection, e.Schema, e.Table)).Distinct().ToList();
    }

    public async Task<int> PurgeAsync(DateTimeOffset before, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            var all = await ReadAsync(ct);
            var keep = all.Where(e => e.At >= before).ToList();
            // When nothing is old enough to remove, the file is not rewritten and the result is 0.
            if (keep.Count == all.Count) return 0;

            // The kept entries go to a side file that then replaces the log, so a failed write
            // leaves the old log in place.
            var tmp = _path + ".tmp";
            await File.WriteAllLinesAsync(tmp, keep.Select(e => JsonSerializer.Serialize(e, Json)), ct);
            File.Move(tmp, _path, true);
            return all.Count - keep.Count;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>Reads under the write lock, so a line still being appended is never seen half written.</summary>
    private async Task<List<AuditEntry>> ReadLockedAsync(CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            return await ReadAsync(ct);
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<List<AuditEntry>> ReadAsync(CancellationToken ct)
    {
        if (!File.Exists(_path)) return [];
        var lines = await File.ReadAllLinesAsync(_path, ct);
        return lines.Where(l => l.Length > 0)
            .Select(l => JsonSerializer.Deserialize<AuditEntry>(l, Json)!)
            .ToList();
    }
}
