using Mantenedores.Core;

namespace Mantenedores.Metadata;

public sealed class MetadataOptions
{
    /// <summary>
    /// Configuration section name. Environment variables reach nested keys with a double
    /// underscore, as in Metadata__ConnectionString.
    /// </summary>
    public const string Section = "Metadata";

    /// <summary>SQLite es el predeterminado: cada aplicación trae sus propios metadatos sin servicios extra.</summary>
    public MetadataProvider Provider { get; set; } = MetadataProvider.Sqlite;

    /// <summary>
    /// Cadena de conexión a la base de metadatos. Vacía con SQLite -> DataDirectory/mantenedores.db.
    /// En contenedores se suministra por variable de entorno (Metadata__ConnectionString).
    /// </summary>
    public string ConnectionString { get; set; } = "";
}

public sealed class DataProtectionSettings
{
    public const string Section = "DataProtection";

    public KeyStore KeyStore { get; set; }

    /// <summary>Ruta del certificado.</summary>
    public string CertificatePath { get; set; } = "";

    public string CertificatePassword { get; set; } = "";
}
