namespace Mantenedores.Core.Errors;

/// <summary>
/// La base rechazó la operación por una regla de integridad (único, referencia, CHECK u
/// obligatorio). Lleva un diccionario campo→mensaje con las columnas afectadas, si se conocen.
/// </summary>
public sealed class ConstraintViolationException : MantenedorException
{
    public DbErrorKind Kind { get; }

    /// <summary>
    /// Field to message. It is empty when the columns are unknown, and DbErrorTranslator never
    /// passes null.
    /// </summary>
    public IReadOnlyDictionary<string, string> Errors { get; }

    public ConstraintViolationException(DbErrorKind kind, string message, IReadOnlyDictionary<string, string> errors)
        : base(message)
    {
        Kind = kind;
        Errors = errors;
    }
}
