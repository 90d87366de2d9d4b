/*
 * Declares listing, saving and deletion by id of embed apps, with no single-app lookup.
 */
namespace Mantenedores.Core.Embed;

/// <summary>Persistence for embed apps.</summary>
public interface IEmbedAppStore
{
    Task<IReadOnlyList<EmbedApp>> ListAsync(CancellationToken ct);

    Task SaveAsync(EmbedApp app, CancellationToken ct);

    Task<bool> DeleteAsync(string id, CancellationToken ct);
}
