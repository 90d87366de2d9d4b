namespace Mantenedores.Core.Errors;

/// <summary>
/// La estructura de la tabla cambió entre que la app la leyó y que la usó — alguien hizo un
/// ALTER TABLE. Ya se leyó de nuevo, así que el reintento funciona.
/// </summary>
public sealed class SchemaChangedException : MantenedorException
{
    /// <summary>
    /// The caller builds the message and this type only marks the kind.
    /// </summary>
    public SchemaChangedException(string message) : base(message)
    {
    }
}
