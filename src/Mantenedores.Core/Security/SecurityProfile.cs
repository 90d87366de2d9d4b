namespace Mantenedores.Core.Security;

/// <summary>
/// Perfil de seguridad: describe que aplicaciones y que operaciones puede usar un
/// conjunto de usuarios y/o roles. Los usuarios se comparan contra la identidad
/// tokenizada de la sesion, asi el perfil funciona igual llame quien llame la API.
/// </summary>
public sealed record SecurityProfile
{
    /// <summary>Identificador del perfil (slug estable, p. ej. "intranet").</summary>
    public required string Id { get; init; }

    /// <summary>Nombre para mostrar en la consola.</summary>
    public required string Name { get; init; }

    /// <summary>Descripcion libre.</summary>
    public string? Description { get; init; }

    /// <summary>Roles a los que aplica el perfil. Vacio = aplica a cualquier rol (util junto con usuarios).</summary>
    public IReadOnlyList<string> Roles { get; init; } = [];

    /// <summary>Usuarios concretos a los que aplica. Vacio = no se restringe por usuario.</summary>
    public IReadOnlyList<string> Users { get; init; } = [];

    /// <summary>
    /// Aplicaciones permitidas (appName de appsetting.json). Vacio = todas;
    /// "*" = todas explicita. El resto de operaciones/datos se siguen limitando.
    /// </summary>
    public IReadOnlyList<string> AppPermissions { get; init; } = [];

    /// <summary>
    /// Operaciones sobre los tableros (dashboards) que da este perfil, con los nombres
    /// de <see cref="DataOperations.Names"/> (view, create, update, delete). Vacio = ninguna.
    /// </summary>
    public IReadOnlyList<string> Dashboards { get; init; } = [];

    /// <summary>Conexiones (nombre que recibe Program.cs) -> reglas finas.</summary>
    public IReadOnlyDictionary<string, ConnectionRule> Connections { get; init; } =
        new Dictionary<string, ConnectionRule>();
}

/// <summary>Reglas sobre una conexion. Array vacio = todas las operaciones / todas las tablas.</summary>
public sealed record ConnectionRule
{
    /// <summary>
    /// Unlike Dashboards, where an empty list means none, an empty list here allows every operation
    /// on the connection. It is the widest grant, not the narrowest.
    /// </summary>
    public IReadOnlyList<string> Operations { get; init; } = [];

    /// <summary>Restricciones por tabla. Si la tabla no aparece, hereda las operaciones de la conexion.</summary>
    public IReadOnlyDictionary<string, TableRule> Tables { get; init; } =
        new Dictionary<string, TableRule>();
}

/// <summary>Reglas sobre una tabla: operaciones nivel tabla + restricciones por columna.</summary>
public sealed record TableRule
{
    /// <summary>
    /// These are table-level operation names. A table missing from the connection's Tables map
    /// inherits the connection's operations instead.
    /// </summary>
    public IReadOnlyList<string> Operations { get; init; } = [];

    /// <summary>Restricciones por columna.</summary>
    public IReadOnlyDictionary<string, ColumnRule> Columns { get; init; } =
        new Dictionary<string, ColumnRule>();
}

/// <summary>Reglas sobre una columna: operaciones permitidas a nivel columna.</summary>
public sealed record ColumnRule
{
    /// <summary>
    /// These operation names apply to a single column inside its table rule.
    /// </summary>
    public IReadOnlyList<string> Operations { get; init; } = [];
}
