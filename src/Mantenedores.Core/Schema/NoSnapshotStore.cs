namespace Mantenedores.Core.Schema;

/// <summary>
/// Un guardado de fotografías que no recuerda nada.
///
/// Siempre devuelve "no hay nada guardado" (<see cref="GetAsync"/> da
/// <see langword="null"/>) y descarta lo que le llega
/// (<see cref="SaveAsync"/> no hace nada).
/// </summary>
public sealed class NoSnapshotStore : ISchemaSnapshotStore
{
    /// <summary>Siempre "no hay nada guardado".</summary>
    public Task<StoredSnapshot?> GetAsync(string connectionId, CancellationToken ct)
        => Task.FromResult<StoredSnapshot?>(null);

    /// <summary>No hace nada: este guardado no recuerda.</summary>
    public Task SaveAsync(string connectionId, SchemaSnapshot snapshot, string user, CancellationToken ct)
        => Task.CompletedTask;

    /// <summary>No hay nada que borrar.</summary>
    public Task DeleteAsync(string connectionId, CancellationToken ct)
        => Task.CompletedTask;
}
