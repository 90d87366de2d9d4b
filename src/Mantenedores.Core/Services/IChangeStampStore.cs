namespace Mantenedores.Core.Services;

/// <summary>
/// Estampa de cambio por recurso: sube cuando cambia algo que afecta los datos visibles, y permite
/// a cada instancia saber que su caché quedó desactualizada sin esperar a que venza.
/// </summary>
/// <remarks>
/// Cada alcance es independiente: cambiar la asignación de un usuario a un perfil invalida solo la
/// caché de ese usuario, sin obligar a las demás a recalcular qué cambió.
/// </remarks>
public interface IChangeStampStore
{
    /// <summary>La estampa actual de cada alcance conocido; los que nunca sufrieron una mutación no aparecen.</summary>
    Task<IReadOnlyDictionary<string, long>> ListAsync(CancellationToken ct);

    /// <summary>Avanza la estampa del alcance indicado y devuelve el valor nuevo.</summary>
    Task<long> BumpAsync(string scope, CancellationToken ct);
}
