/*
 * Holds a list of T as one indented JSON file. Reads load it whole, and changes run as
 * read-modify-write steps serialized by a per-instance semaphore.
 */
using System.Text.Json;

namespace Mantenedores.Metadata;

internal sealed class JsonListFile<T>
{
    private readonly string _path;
    private readonly JsonSerializerOptions Json;
    private readonly SemaphoreSlim _lock;

    public JsonListFile(string path, JsonSerializerOptions? options = null)
    {
        _path = path;
        // The given options are copied rather than modified, and WriteIndented is forced on.
        // Without options, the web defaults are used.
        Json = new JsonSerializerOptions(options ?? new JsonSerializerOptions(JsonSerializerDefaults.Web)) { WriteIndented = true };
        _lock = new SemaphoreSlim(1, 1);
    }

    public async Task<List<T>> ReadAsync(CancellationToken ct)
    {
        // A missing file or a JSON null reads as an empty list.
        if (!File.Exists(_path)) return [];
        await using var stream = File.OpenRead(_path);
        return await JsonSerializer.DeserializeAsync<List<T>>(stream, Json, ct) ?? [];
    }

    public async Task UpdateAsync(Func<List<T>, List<T>> change, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            var current = await ReadAsync(ct);
            var updated = change(current);
            // The directory is created on write because the constructor does not create it.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            var tmp = _path + ".tmp";
            await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(updated, Json), ct);
            File.Move(tmp, _path, true);
        }
        finally
        {
            _lock.Release();
        }
    }
}
