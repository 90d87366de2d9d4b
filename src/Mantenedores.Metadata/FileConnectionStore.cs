/*
 * Keeps connection definitions in one indented JSON array file. Each connection string is
 * encrypted by a DataProtection protector before it is stored and decrypted again whenever a
 * definition is read. Saves and deletes take a one-slot semaphore, read the whole list, change it
 * and write it back through a temporary file, while List and Get read without the lock. Ids are
 * compared case-insensitively throughout.
 */
using Microsoft.AspNetCore.DataProtection;
using Mantenedores.Core.Connections;
using Mantenedores.Core.Providers;

namespace Mantenedores.Metadata;

public sealed class FileConnectionStore : IConnectionStore
{
    private readonly string _path;
    private readonly IDataProtector _protector;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web) { WriteIndented = true };

    public FileConnectionStore(string path, IDataProtectionProvider dataProtection)
    {
        _path = path;
        // Uses the purpose that SqlConnectionStore exposes. Unprotect only succeeds for data
        // protected under the same purpose and key ring.
        _protector = dataProtection.CreateProtector(SqlConnectionStore.ProtectorPurpose);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
    }

    public async Task<IReadOnlyList<ConnectionDefinition>> ListAsync(CancellationToken ct)
        => (await ReadAsync(ct)).Select(ToDefinition).ToList();

    public async Task<ConnectionDefinition?> GetAsync(string id, CancellationToken ct)
        => (await ReadAsync(ct)).Where(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase)).Select(ToDefinition).FirstOrDefault();

    public async Task SaveAsync(ConnectionDefinition connection, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            var entries = await ReadAsync(ct);
            // Removing any entry with the same id first means that saving an existing id replaces
            // it instead of adding a second entry.
            entries.RemoveAll(e => string.Equals(e.Id, connection.Id, StringComparison.OrdinalIgnoreCase));
            entries.Add(new Entry
            {
                Id = connection.Id,
                Name = connection.Name,
                Engine = connection.Engine,
                Schemas = connection.Schemas.ToList(),
                AllowSamples = connection.AllowSamples,
                ProtectedConnectionString = _protector.Protect(connection.ConnectionString)
            });
            await WriteAsync(entries, ct);
        }
        finally { _lock.Release(); }
    }

    public async Task<bool> DeleteAsync(string id, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            var entries = await ReadAsync(ct);
            var removed = entries.RemoveAll(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase)) > 0;
            // The file is rewritten only when something was removed.
            if (removed) await WriteAsync(entries, ct);
            return removed;
        }
        finally { _lock.Release(); }
    }

    private ConnectionDefinition ToDefinition(Entry entry) => new()
    {
        Id = entry.Id, Name = entry.Name, Engine = entry.Engine, Schemas = entry.Schemas,
        AllowSamples = entry.AllowSamples, ConnectionString = _protector.Unprotect(entry.ProtectedConnectionString)
    };

    private async Task<List<Entry>> ReadAsync(CancellationToken ct)
    {
        if (!File.Exists(_path)) return [];
        await using var stream = File.OpenRead(_path);
        return await System.Text.Json.JsonSerializer.DeserializeAsync<List<Entry>>(stream, Json, ct) ?? [];
    }

    private async Task WriteAsync(List<Entry> entries, CancellationToken ct)
    {
        var tmp = _path + ".tmp";
        await using (var stream = File.Create(tmp))
            await System.Text.Json.JsonSerializer.SerializeAsync(stream, entries.OrderBy(e => e.Id).ToList(), Json, ct);
        // The array is fully written to the side file before it replaces the real one, so a failed
        // serialization leaves the previous file intact.
        File.Move(tmp, _path, true);
    }

    private sealed class Entry
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public DatabaseEngine Engine { get; set; }
        public List<string> Schemas { get; set; } = [];
        public string ProtectedConnectionString { get; set; } = "";
        public bool AllowSamples { get; set; }
    }
}
