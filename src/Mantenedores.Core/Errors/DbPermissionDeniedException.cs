namespace Mantenedores.Core.Errors;

/// <summary>
/// La base no dejó hacerlo: le falta un permiso al usuario de la conexión sobre esa tabla o esa
/// base. El mensaje ya nombra la acción y la tabla.
/// </summary>
public sealed class DbPermissionDeniedException : MantenedorException
{
    /// <summary>
    /// The caller builds the message and this type only marks the kind.
    /// </summary>
    public DbPermissionDeniedException(string message) : base(message)
    {
    }
}
