namespace Mantenedores.Core.Errors;

/// <summary>
/// Base de todas las excepciones de negocio. El adaptador HTTP sabe que cualquier
/// <see cref="MantenedorException"/> se traduce a un código + cuerpo bien formado.
/// </summary>
public class MantenedorException : Exception
{
    /// <summary>
    /// Every business exception derives from this type, so one catch covers them all and the
    /// subtype picks the status.
    /// </summary>
    public MantenedorException(string message) : base(message)
    {
    }
}

/// <summary>Registro no encontrado → 404.</summary>
public sealed class NotFoundException : MantenedorException
{
    public NotFoundException(string message) : base(message)
    {
    }
}

/// <summary>Sin permiso → 403.</summary>
public sealed class ForbiddenException : MantenedorException
{
    public ForbiddenException(string message) : base(message)
    {
    }
}

/// <summary>Operación no permitida por la configuración del usuario → 405.</summary>
public sealed class OperationNotAllowedException : MantenedorException
{
    public OperationNotAllowedException(string message) : base(message)
    {
    }
}

/// <summary>
/// Datos inválidos → 422. Lleva un diccionario campo→mensaje.
/// </summary>
public sealed class ValidationException : MantenedorException
{
    public IReadOnlyDictionary<string, string> Errors { get; }

    /// <summary>
    /// The message is fixed. The per-field detail travels in Errors.
    /// </summary>
    public ValidationException(IReadOnlyDictionary<string, string> errors)
        : base("Hay datos inválidos.")
    {
        Errors = errors;
    }

    /// <summary>
    /// Shortcut for one field. Example: ("Code", "es obligatorio") becomes a map with that single
    /// entry.
    /// </summary>
    public ValidationException(string field, string error)
        : this(new Dictionary<string, string> { [field] = error })
    {
    }
}

/// <summary>Servidor de BD no soportado todavía → 501.</summary>
public sealed class UnsupportedServerException : MantenedorException
{
    public UnsupportedServerException(string message) : base(message)
    {
    }
}

/// <summary>
/// El registro cambió entre GET y PATCH (If-Match no coincide) → 409 con la versión actual.
/// </summary>
public sealed class ConcurrencyException : MantenedorException
{
    /// <summary>
    /// The record's values as they are now, sent back with the 409 so the client can compare them
    /// or start again.
    /// </summary>
    public IDictionary<string, object?> Current { get; }

    public ConcurrencyException(IDictionary<string, object?> current)
        : base("Otra persona cambió este registro desde que lo abrió.")
    {
        Current = current;
    }
}

/// <summary>
/// La base de datos cortó la operación por tiempo — un lock tomado por otra escritura — y
/// reintentar no sirvió. Es transitorio: distingue "la base está ocupada" de "la conexión está mal".
/// </summary>
public sealed class BusyException : MantenedorException
{
    /// <summary>
    /// Thrown only after retrying, so handlers should not retry it again.
    /// </summary>
    public BusyException(string message) : base(message)
    {
    }
}

/// <summary>
/// La organización del licenciado topó un límite de su plan. No hay reintento que lo limpie:
/// hay que ampliar el plan.
/// </summary>
public sealed class PlanLimitException : MantenedorException
{
    public PlanLimitException(string message) : base(message)
    {
    }
}
