using System.Data.Common;
using Mantenedores.Core.Schema;

namespace Mantenedores.Core.Providers;

/// <summary>
/// Only ReadAsync must be implemented. An empty includeSchemas means all user schemas, not none.
/// </summary>
public interface ISchemaProvider
{
    /// <summary>Lee los esquemas indicados; si la colección viene vacía, todos los de usuario.</summary>
    Task<DatabaseSchema> ReadAsync(
        DbConnection connection,
        IReadOnlyCollection<string> includeSchemas,
        CancellationToken ct);

    /// <summary>
    /// Lee procedimientos y funciones con el mismo alcance de esquemas. Por
    /// omisión devuelve una lista vacía (sin lanzar).
    /// </summary>
    Task<IReadOnlyList<RoutineInfo>> ReadRoutinesAsync(
        DbConnection connection,
        IReadOnlyCollection<string> includeSchemas,
        CancellationToken ct)
        => Task.FromResult((IReadOnlyList<RoutineInfo>)[]);
}
