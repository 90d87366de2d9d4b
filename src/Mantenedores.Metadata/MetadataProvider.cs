namespace Mantenedores.Metadata;

/// <summary>Dónde está guardado lo que administras: las conexiones y su estructura.</summary>
public enum MetadataProvider
{
    /// <summary>Archivo JSON (por defecto).</summary>
    File,

    /// <summary>Base de datos SQLite.</summary>
    Sqlite,

    /// <summary>Base de datos PostgreSQL.</summary>
    Postgres,

    /// <summary>Base de datos SQL Server.</summary>
    SqlServer
}
