namespace Mantenedores.Core.Security;

/// <summary>
/// Operaciones de datos sobre una tabla, de menor a mayor privilegio.
/// </summary>
[Flags]
public enum DataOperation
{
    None = 0,
    View = 1,
    Create = 2,
    Update = 4,
    Delete = 8,
    Export = 16,
    Import = 32,

    /// <summary>Ejecutar la consulta SQL de la navegación <c>querytable:</c>.</summary>
    Execute = 64,

    /// <summary>
    /// All lists every flag by hand, so a flag added later must be added here too or All won't
    /// grant it.
    /// </summary>
    All = View | Create | Update | Delete | Export | Import | Execute,

    /// <summary>Todas las operaciones de los cuadros de mando.</summary>
    DashboardAll = View | Create | Update | Delete,
}
