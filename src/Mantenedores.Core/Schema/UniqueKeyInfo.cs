namespace Mantenedores.Core.Schema;

/// <summary>
/// Una clave única de una tabla: sus columnas, con un nombre legible que la
/// identifica.
/// </summary>
/// <param name="Name">Nombre legible de la clave.</param>
/// <param name="Columns">
/// Columnas de la clave, en orden. Una sola para una clave simple; varias
/// cuando la clave es compuesta.
/// </param>
public sealed record UniqueKeyInfo(string Name, IReadOnlyList<string> Columns);
