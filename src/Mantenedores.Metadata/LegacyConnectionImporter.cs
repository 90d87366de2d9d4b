using Microsoft.AspNetCore.DataProtection;

namespace Mantenedores.Metadata;

/// <summary>
/// Trae las conexiones desde el <c>connections.json</c> antiguo a la base de metadatos,
/// sólo cuando la base aún no tiene conexiones. El secreto de ese archivo se protegía
/// con el nombre de la aplicación, que se recibe como parámetro.
/// </summary>
public static class LegacyConnectionImporter
{
    public static async Task<int> ImportAsync(string dataDirectory, SqlConnectionStore store, string applicationName, CancellationToken ct = default)
    {
        var file = Path.Combine(dataDirectory, "connections.json");
        // Runs only while the store is empty. After an import the file is renamed, so later calls
        // return 0.
        if (!File.Exists(file) || !await store.IsEmptyAsync(ct)) return 0;

        // The key folder, application name and purpose string must match those used when the file
        // was written, or Unprotect throws.
        var provider = DataProtectionProvider.Create(new DirectoryInfo(Path.Combine(dataDirectory, "keys")),
            b => b.SetApplicationName(applicationName));
        var protector = provider.CreateProtector(SqlConnectionStore.ProtectorPurpose);

        await using var stream = File.OpenRead(file);
        var entries = await System.Text.Json.JsonSerializer.DeserializeAsync<List<Entry>>(stream,
            new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web), ct) ?? [];
        // Closes the file now so it can be renamed below. The dispose at scope end then has
        // nothing left to do.
        await stream.DisposeAsync();

        foreach (var e in entries)
            await store.SaveAsync(new Core.Connections.ConnectionDefinition
            {
                Id = e.Id, Name = e.Name, Engine = e.Engine, Schemas = e.Schemas, AllowSamples = e.AllowSamples,
                ConnectionString = protector.Unprotect(e.ProtectedConnectionString)
            }, ct);

        // Se conserva como respaldo.
        File.Move(file, file + ".importado", overwrite: true);
        return entries.Count;
    }

    private sealed class Entry
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public Core.Providers.DatabaseEngine Engine { get; set; }
        public List<string> Schemas { get; set; } = [];
        public string ProtectedConnectionString { get; set; } = "";
        public bool AllowSamples { get; set; }
    }
}
