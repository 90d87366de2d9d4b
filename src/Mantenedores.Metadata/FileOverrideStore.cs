/*
 * Keeps per-table overrides for every connection as one indented JSON list in a single file. Each
 * call reads the whole file again. Changes go through Update, which holds a semaphore, applies a
 * change to the loaded list and rewrites the file only when the change reports something changed.
 * An entry is keyed by connection, schema and table, matched after trimming and ignoring case.
 */
using Mantenedores.Core.Overrides;

namespace Mantenedores.Metadata;

/// <summary>Overrides en disco.</summary>
public sealed class FileOverrideStore : IOverrideStore
{
    /// <summary>
    /// Copies the shared OverrideJson settings and adds indentation, so reads and writes use the
    /// same serializer rules.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(OverrideJson.Options) { WriteIndented = true };

    private readonly string _path;
    /// <summary>
    /// One slot, so within this instance a second Update waits until the current read-modify-write
    /// has finished.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public FileOverrideStore(string path)
    {
        _path = path;
        // GetFullPath turns a bare file name into a path in the current directory, so
        // GetDirectoryName still returns a folder that can be created before the first write.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
    }

    public async Task<IReadOnlyDictionary<(string Schema, string Table), TableOverride>> ListAsync(string connectionId, CancellationToken ct)
        => (await ReadAsync(ct))
            .Where(e => Same(e.Connection, connectionId))
            .ToDictionary(e => (e.Schema, e.Table), e => e.Settings);

    public Task SaveAsync(string connectionId, string schema, string table, TableOverride value, string? user, CancellationToken ct)
        => Update(entries =>
        {
            // Removing every match first leaves at most one entry per key. For example, saving
            // "Dbo"/"Clientes" replaces a stored "dbo"/"clientes ".
            entries.RemoveAll(e => Matches(e, connectionId, schema, table));
            // Only the connection is stored trimmed and lowercased; schema and table keep the
            // caller's text, which is what ListAsync uses as dictionary keys.
            entries.Add(new Entry
            {
                Connection = connectionId.Trim().ToLowerInvariant(),
                Schema = schema,
                Table = table,
                Settings = value,
                UpdatedAt = DateTimeOffset.UtcNow,
                UpdatedBy = user
            });
            // Always reports a change, so a save rewrites the file even when the value is
            // identical.
            return true;
        }, ct);

    public async Task<bool> DeleteAsync(string connectionId, string schema, string table, CancellationToken ct)
    {
        var removed = false;
        // The lambda sets the captured flag, and Update is awaited before the flag is returned.
        await Update(entries => removed = entries.RemoveAll(e => Matches(e, connectionId, schema, table)) > 0, ct);
        return removed;
    }

    public Task DeleteAllAsync(string connectionId, CancellationToken ct)
        => Update(entries => entries.RemoveAll(e => Same(e.Connection, connectionId)) > 0, ct);

    /// <summary>Aplica el cambio y reescribe el archivo sólo si hubo cambio real.</summary>
    private async Task Update(Func<List<Entry>, bool> change, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            var entries = await ReadAsync(ct);
            // When nothing changed, the file is left untouched and the lock is released in
            // finally.
            if (!change(entries)) return;
            var tmp = _path + ".tmp";
            await File.WriteAllTextAsync(tmp, System.Text.Json.JsonSerializer.Serialize(entries, Json), ct);
            // The full text goes to a temporary file first and then replaces the target in one
            // move, so a reader never loads half-written JSON.
            File.Move(tmp, _path, overwrite: true);
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// A missing file, or a file whose JSON is null, reads as an empty list.
    /// </summary>
    private async Task<List<Entry>> ReadAsync(CancellationToken ct)
        => File.Exists(_path)
            ? System.Text.Json.JsonSerializer.Deserialize<List<Entry>>(await File.ReadAllTextAsync(_path, ct), Json) ?? []
            : [];

    private static bool Matches(Entry e, string connection, string schema, string table)
        => Same(e.Connection, connection) && Same(e.Schema, schema) && Same(e.Table, table);

    private static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    private sealed class Entry
    {
        public string Connection { get; set; } = "";
        public string Schema { get; set; } = "";
        public string Table { get; set; } = "";
        public TableOverride Settings { get; set; } = new();
        public DateTimeOffset UpdatedAt { get; set; }
        public string? UpdatedBy { get; set; }
    }
}
