namespace Mantenedores.Core.Embed;

/// <summary>
/// Una "App externa": la identidad con la que una aplicación externa entra a un visor
/// incrustado por iframe.
/// </summary>
/// <remarks>
/// <para>
/// <b>Por qué hay orígenes:</b> la identidad real sigue siendo el secreto — el Origin del
/// mensaje lo mandó el propio padre y no se puede tomar por cierto. Como defensa adicional,
/// el saludo trae el Id, el secreto y el origen, y sólo se acepta si los tres coinciden con
/// una App activa.
/// </para>
/// </remarks>
public sealed record EmbedApp
{
    /// <summary>
    /// El identificador con el que el padre saluda.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// Record equality compares the list and dictionary members by reference. Two apps with the
    /// same contents in different instances are not equal.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Orígenes del padre que pueden mencionar esta identidad, en formato de Origin del
    /// navegador — esquema + host [+ puerto], SIN path: <c>https://app.example</c>.
    /// </summary>
    public IReadOnlyList<string> Origins { get; init; } = [];

    /// <summary>
    /// Perfil de privilegios sobre el catálogo de la organización.
    /// </summary>
    public required string ProfileId { get; init; }

    /// <summary>
    /// Apagar la identidad sin borrarla: se puede cortar la integración sin perder la
    /// configuración ni el secreto. Default true en el alta.
    /// </summary>
    public bool Enabled { get; init; } = true;

    /// <summary>
    /// En qué columna de cada tabla hace de filtro la identificación de la instancia: clave
    /// de tabla → nombre de columna.
    /// </summary>
    public IReadOnlyDictionary<string, string> FilterColumns { get; init; }
        = new Dictionary<string, string>();

    /// <summary>
    /// Tablas de esta App que no se filtran por la identificación de la instancia.
    /// </summary>
    public IReadOnlyList<string> Unfiltered { get; init; } = [];

    /// <summary>Secreto de esta identidad, envuelto con protector de datos.</summary>
    public required string ProtectedSecret { get; init; }

    /// <summary>
    /// Fecha del secreto vigente.
    /// </summary>
    public DateTimeOffset SecretSetAt { get; init; }

    public string CreatedBy { get; init; } = "";

    /// <summary>
    /// If these dates are not set they stay at DateTimeOffset.MinValue, and the store orders its
    /// listing by CreatedAt.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; }

    public DateTimeOffset UpdatedAt { get; init; }
}
