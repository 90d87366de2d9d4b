/*
 * Persists one schema snapshot per connection as its own JSON file in a folder, with the save time
 * and user added. It uses no lock. A save writes a temporary file and moves it over the target.
 */
using Mantenedores.Core.Schema;

namespace Mantenedores.Metadata;

/// <summary>Instantáneas en disco: un archivo por conexión.</summary>
public sealed class FileSnapshotStore : ISchemaSnapshotStore
{
    private static readonly System.Text.Json.JsonSerializerOptions Json =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    private readonly string _folder;

    public FileSnapshotStore(string folder)
    {
        _folder = folder;
        // Creates the folder up front so saves do not fail when the folder is missing.
        Directory.CreateDirectory(folder);
    }

    public async Task<StoredSnapshot?> GetAsync(string connectionId, CancellationToken ct)
    {
        var path = PathFor(connectionId);
        // Returns null when the connection has no snapshot file.
        return File.Exists(path)
            ? System.Text.Json.JsonSerializer.Deserialize<StoredSnapshot>(await File.ReadAllTextAsync(path, ct), Json)
            : null;
    }

    public async Task SaveAsync(string connectionId, SchemaSnapshot snapshot, string? user, CancellationToken ct)
    {
        var path = PathFor(connectionId);
        await File.WriteAllTextAsync(path + ".tmp",
            System.Text.Json.JsonSerializer.Serialize(new StoredSnapshot(snapshot, DateTimeOffset.UtcNow, user), Json), ct);
        File.Move(path + ".tmp", path, overwrite: true);
    }

    public Task DeleteAsync(string connectionId, CancellationToken ct)
    {
        // File.Delete does not throw when the file is missing, so deleting an absent snapshot is a
        // no-op.
        File.Delete(PathFor(connectionId));
        return Task.CompletedTask;
    }

    /// <summary>
    /// The id is trimmed and lowercased for the file name, so " Ventas " maps to "ventas.json".
    /// </summary>
    private string PathFor(string connectionId) => Path.Combine(_folder, connectionId.Trim().ToLowerInvariant() + ".json");
}
