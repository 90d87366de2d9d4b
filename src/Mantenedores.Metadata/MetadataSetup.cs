/*
 * Registers the metadata storage services and restores them at startup. AddMetadataStore reads the
 * Metadata and DataProtection settings and configures the data-protection keyring. It then
 * registers one store per metadata kind: file-backed stores under the data directory, or SQL
 * stores that share a single MetadataDatabase singleton. InitializeMetadataAsync must run after
 * the service provider is built; it migrates the database and imports connections only when a SQL
 * provider was chosen. OverrideJson and IsoDate give the SQL stores one JSON and one timestamp
 * text format for reading and writing.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Mantenedores.Core.Dashboards;
using Mantenedores.Core.Embed;
using Dapper;
using Mantenedores.Core.Audit;
using Mantenedores.Core.Connections;
using Mantenedores.Core.Overrides;
using Mantenedores.Core.Security;
using Mantenedores.Core.Services;
using Mantenedores.Core.Licensing;
using Mantenedores.Core.Schema;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace Mantenedores.Metadata;

public static class MetadataSetup
{
    public const string ApplicationName = "Mantenedores";

    /// <summary>
    /// Selecciona el stock de metadata según la configuración. Por defecto —sin sección
    /// <c>Metadata</c>— se mantiene el comportamiento histórico de archivos JSON bajo
    /// <paramref name="dataDirectory"/>; con <c>Metadata:Provider=Sqlite|Postgres|SqlServer</c>
    /// todo vive en la base indicada (una base única por entorno). Las tablas son
    /// <c>mnt_*</c>, separadas de las tablas de datos del cliente.
    /// </summary>
    public static void AddMetadataStore(this IServiceCollection services, IConfiguration configuration, string dataDirectory)
    {
        // Missing sections fall back to default option objects, so a configuration without
        // Metadata or DataProtection gives the file provider.
        var options = configuration.GetSection(MetadataOptions.Section).Get<MetadataOptions>() ?? new MetadataOptions();
        var protection = configuration.GetSection(DataProtectionSettings.Section).Get<DataProtectionSettings>()
            ?? new DataProtectionSettings();

        // A database keyring needs a MetadataDatabase, and that is only registered on the SQL path
        // below, so this combination is rejected before anything is registered.
        if (protection.KeyStore == KeyStore.Database && options.Provider == MetadataProvider.File)
        {
            throw new InvalidOperationException(
                "DataProtection:KeyStore=Database requiere una base de metadata: configure Metadata:Provider (Sqlite, Postgres o SqlServer).");
        }

        // Protección de datos: el keyring se persiste según KeyStore y puede cifrarse con certificado
        // si hay path configurado.
        var dataProtection = services.AddDataProtection().SetApplicationName(ApplicationName);
        // With any other KeyStore value, no file location is set here, and the Database case is
        // wired at the end of the SQL branch.
        if (protection.KeyStore == KeyStore.FileSystem)
        {
            dataProtection.PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(dataDirectory, "keys")));
        }

        // An empty CertificatePath skips encryption of the keyring at rest.
        if (protection.CertificatePath.Length > 0)
        {
            dataProtection.ProtectKeysWithCertificate(X509CertificateLoader.LoadPkcs12FromFile(
                protection.CertificatePath,
                protection.CertificatePassword,
                X509KeyStorageFlags.DefaultKeySet));
        }

        // The file branch returns early, so MetadataDatabase is never registered in file mode;
        // InitializeMetadataAsync uses that to tell the modes apart. No IChangeStampStore is
        // registered on this path.
        if (options.Provider == MetadataProvider.File)
        {
            // Only the connection store gets the data-protection provider, and it is resolved
            // lazily through the factory.
            services.AddSingleton<IConnectionStore>(sp =>
                new FileConnectionStore(Path.Combine(dataDirectory, "connections.json"),
                    sp.GetRequiredService<IDataProtectionProvider>()));
            services.AddSingleton<IOverrideStore>(new FileOverrideStore(Path.Combine(dataDirectory, "overrides.json")));
            services.AddSingleton<ISchemaSnapshotStore>(new FileSnapshotStore(Path.Combine(dataDirectory, "snapshots")));
            services.AddSingleton<ISecurityStore>(new FileSecurityStore(Path.Combine(dataDirectory, "security.json")));
            services.AddSingleton<IAuditStore>(new FileAuditStore(Path.Combine(dataDirectory, "audit.jsonl")));
            services.AddSingleton<IAccessTokenStore>(new FileAccessTokenStore(Path.Combine(dataDirectory, "tokens.json")));
            services.AddSingleton<IProposalStore>(new FileProposalStore(Path.Combine(dataDirectory, "proposals.json")));
            services.AddSingleton<IDashboardStore>(new FileDashboardStore(Path.Combine(dataDirectory, "dashboards.json")));
            services.AddSingleton<IEmbedAppStore>(new FileEmbedAppStore(Path.Combine(dataDirectory, "embed-apps.json")));
            services.AddSingleton<IServiceSettings>(new FileServiceSettings(Path.Combine(dataDirectory, "settings.json")));
            return;
        }

        // Every SQL store below receives this single MetadataDatabase instance through its
        // constructor.
        services.AddSingleton(new MetadataDatabase(options, dataDirectory));
        services.AddSingleton<SqlConnectionStore>();
        // The interface forwards to the concrete singleton, so code that resolves
        // SqlConnectionStore directly, such as the legacy import, shares the same instance.
        services.AddSingleton<IConnectionStore>(sp => sp.GetRequiredService<SqlConnectionStore>());
        services.AddSingleton<IOverrideStore, SqlOverrideStore>();
        services.AddSingleton<ISchemaSnapshotStore, SqlSnapshotStore>();
        services.AddSingleton<ISecurityStore, SqlSecurityStore>();
        services.AddSingleton<IAuditStore, SqlAuditStore>();
        services.AddSingleton<IAccessTokenStore, SqlAccessTokenStore>();
        services.AddSingleton<IProposalStore, SqlProposalStore>();
        services.AddSingleton<IDashboardStore, SqlDashboardStore>();
        services.AddSingleton<IEmbedAppStore, SqlEmbedAppStore>();
        services.AddSingleton<IServiceSettings, SqlServiceSettings>();
        services.AddSingleton<IChangeStampStore, SqlChangeStampStore>();
        // The repository is built from the MetadataDatabase resolved out of the container, so key
        // management reads and writes keys through the same database as the stores.
        if (protection.KeyStore == KeyStore.Database)
        {
            // El keyring vive en la base de metadata: con varios nodos, todos cifran y descifran
            // con la misma clave y los datos protegidos son portables.
            services.AddOptions<Microsoft.AspNetCore.DataProtection.KeyManagement.KeyManagementOptions>()
                .Configure<MetadataDatabase>((o, db) => o.XmlRepository = new DatabaseXmlRepository(db));
        }
    }

    /// <summary>
    /// Migra el metadata y, con un almacén SQL, importa las conexiones de las instalaciones legacy.
    /// </summary>
    public static async Task InitializeMetadataAsync(this IServiceProvider services, string dataDirectory)
    {
        // A null result means the file provider was configured, and there is nothing to migrate.
        var db = services.GetService<MetadataDatabase>();
        if (db is null)
        {
            return;
        }

        // Migration is awaited before the import, so the import writes against the migrated
        // schema.
        await new MetadataMigrator(db).MigrateAsync();
        await LegacyConnectionImporter.ImportAsync(
            dataDirectory, services.GetRequiredService<SqlConnectionStore>(), ApplicationName);
    }
}

/// <summary>
/// Settings shared by every write and read of TableOverride JSON: web defaults give camelCase names
/// and case-insensitive reading, and null properties are left out when writing.
/// </summary>
internal static class OverrideJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static string Serialize(TableOverride value) => JsonSerializer.Serialize(value, Options);

    /// <summary>
    /// The JSON literal null deserializes to a fresh TableOverride instead of null.
    /// </summary>
    public static TableOverride Deserialize(string json) =>
        JsonSerializer.Deserialize<TableOverride>(json, Options) ?? new TableOverride();
}

/// <summary>
/// Timestamps are stored as text in one fixed-width UTC format with seven fractional digits and a
/// literal Z, so string order matches time order.
/// </summary>
internal static class IsoDate
{
    public static string? Write(DateTimeOffset? d) => d?.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null passes through unchanged; a string with no offset is read as UTC.
    /// </summary>
    public static DateTimeOffset? Read(string? s) => s is null ? null : DateTimeOffset.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
}
