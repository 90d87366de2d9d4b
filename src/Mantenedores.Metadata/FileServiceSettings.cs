using Mantenedores.Core.Licensing;

namespace Mantenedores.Metadata;

/// <summary>
/// Preferencias de los servicios en un archivo JSON. Pares nombre-valor, nombres en minúsculas
/// igual que en la tabla de la base.
/// </summary>
public sealed class FileServiceSettings : IServiceSettings
{
    private readonly JsonListFile<Entry> _file;

    public FileServiceSettings(string path)
    {
        _file = new JsonListFile<Entry>(path);
    }

    /// <summary>
    /// The match ignores case, since SetAsync stores names lowercased.
    /// </summary>
    public async Task<string?> GetAsync(string name, CancellationToken ct)
        => (await _file.ReadAsync(ct)).FirstOrDefault(e =>
               string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;

    public Task SetAsync(string name, string? value, CancellationToken ct)
        => _file.UpdateAsync(l =>
        {
            // Every entry whose name matches in any case is dropped first, so at most one remains
            // after a write. The new entry goes to the end of the list.
            var list = l.Where(e => !string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (value != null)
                list.Add(new Entry(name.ToLowerInvariant(), value));
            return list;
        }, ct);

    private sealed record Entry(string Name, string Value);
}
