namespace Mantenedores.Metadata;

/// <summary>
/// Dónde guardar las claves de protección de datos cuando las contraseñas de las conexiones se
/// cifran en la base de metadatos.
/// </summary>
public enum KeyStore
{
    /// <summary>Archivos en el sistema de ficheros.</summary>
    FileSystem,

    /// <summary>La base de metadatos: una sola cosa que respaldar y compartir.</summary>
    Database
}
