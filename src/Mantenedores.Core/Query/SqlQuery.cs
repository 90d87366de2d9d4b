using Mantenedores.Core.Providers;
using Mantenedores.Core.Schema;

namespace Mantenedores.Core.Query;

/// <summary>
/// SQL ya rendido por el dialecto, junto con sus parámetros y las columnas
/// que será necesario renombrar.
/// </summary>
public sealed record SqlQuery(
    string Sql,
    IReadOnlyDictionary<string, object?> Parameters,
    IReadOnlyDictionary<string, string>? Renames = null);

/// <summary>
/// INSERT rendido, junto con los valores que vienen ya en la propia fila
/// (llave autogenerada, UUID, fecha de creación…). El backend los agrega a
/// los que vienen en el formulario sin tener que inspeccionar el SQL.
/// </summary>
public sealed record InsertQuery(
    SqlQuery Query,
    IReadOnlyDictionary<string, object?> ProvidedKeys);
