/*
 * Stores security profiles and local users together in one JSON document file. Reads load the
 * whole document. Saves and deletes go through Update, which runs under a semaphore, applies the
 * change and rewrites the file through a temporary copy. Profile ids and usernames are stored
 * trimmed and lowercased, and lookups normalize their input the same way.
 */
using Mantenedores.Core.Security;

namespace Mantenedores.Metadata;

/// <summary>Seguridad en disco.</summary>
public sealed class FileSecurityStore : ISecurityStore
{
    /// <summary>
    /// Web defaults read and write camelCase property names and match them without regard to case
    /// on read.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json =
        new(System.Text.Json.JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _path;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public FileSecurityStore(string path)
    {
        _path = path;
        // Creates the parent folder of the resolved full path so the first write has somewhere to
        // go.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
    }

    public async Task<IReadOnlyList<SecurityProfile>> ListProfilesAsync(CancellationToken ct)
        => (await ReadAsync(ct)).Profiles.OrderBy(p => p.Name).ToList();

    public Task SaveProfileAsync(SecurityProfile profile, string user, CancellationToken ct)
        => Update(d =>
        {
            // Stores a copy with the normalized Id, leaving the caller's record unchanged.
            var normalized = profile with { Id = Normalize(profile.Id) };
            // Replaces any profile with the same normalized id, so saving " Admin " overwrites
            // "admin".
            d.Profiles.RemoveAll(x => x.Id == normalized.Id);
            d.Profiles.Add(normalized);
            return true;
        }, ct);

    public async Task<bool> DeleteProfileAsync(string id, CancellationToken ct)
    {
        var removed = false;
        // The flag is set inside the change, and Update only rewrites the file when it is true.
        await Update(d => removed = d.Profiles.RemoveAll(x => x.Id == Normalize(id)) > 0, ct);
        return removed;
    }

    public async Task<IReadOnlyList<LocalUser>> ListUsersAsync(CancellationToken ct)
        => (await ReadAsync(ct)).Users.OrderBy(u => u.Username).ToList();

    public async Task<LocalUser?> GetUserAsync(string username, CancellationToken ct)
        => (await ReadAsync(ct)).Users.FirstOrDefault(u => u.Username == Normalize(username));

    public Task SaveUserAsync(LocalUser user, CancellationToken ct)
        => Update(d =>
        {
            var normalized = user with { Username = Normalize(user.Username) };
            d.Users.RemoveAll(x => x.Username == normalized.Username);
            d.Users.Add(normalized);
            return true;
        }, ct);

    public async Task<bool> DeleteUserAsync(string username, CancellationToken ct)
    {
        var removed = false;
        await Update(d => removed = d.Users.RemoveAll(x => x.Username == Normalize(username)) > 0, ct);
        return removed;
    }

    /// <summary>Aplica el cambio y reescribe el archivo sólo si hubo cambio real.</summary>
    private async Task Update(Func<Document, bool> change, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            var doc = await ReadAsync(ct);
            // A false result means nothing was removed, so the file is not rewritten.
            if (!change(doc)) return;
            await File.WriteAllTextAsync(_path + ".tmp", System.Text.Json.JsonSerializer.Serialize(doc, Json), ct);
            // Writing to ".tmp" and then moving it over the target means the target holds either
            // the old or the new complete document.
            File.Move(_path + ".tmp", _path, overwrite: true);
        }
        finally { _lock.Release(); }
    }

    private async Task<Document> ReadAsync(CancellationToken ct)
        => File.Exists(_path)
            ? System.Text.Json.JsonSerializer.Deserialize<Document>(await File.ReadAllTextAsync(_path, ct), Json) ?? new Document()
            : new Document();

    /// <summary>
    /// For example, " Admin " becomes "admin".
    /// </summary>
    private static string Normalize(string s) => s.Trim().ToLowerInvariant();

    private sealed class Document
    {
        public List<SecurityProfile> Profiles { get; set; } = [];
        public List<LocalUser> Users { get; set; } = [];
    }
}
