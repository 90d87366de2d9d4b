namespace Mantenedores.Core.Security;

/// <summary>
/// Almacén de tokens de acceso a nivel de escritorio.
/// </summary>
/// <remarks>
/// Solo se guarda el hash: el valor en claro se entrega una única vez al emitirlo y queda en manos
/// del dueño, como el API key de OpenAI. Un token aparece ante su usuario, nunca ante el de quien
/// gestiona los demás.
/// </remarks>
public interface IAccessTokenStore
{
    /// <summary>
    /// Lists only the tokens of the given owner, since a token is shown to no one but its own user.
    /// </summary>
    Task<IReadOnlyList<AccessToken>> ListAsync(string owner, CancellationToken ct);

    /// <summary>Busca un token habilitado por su hash, para validar una conexión entrante.</summary>
    Task<AccessToken?> FindByHashAsync(string hash, CancellationToken ct);

    /// <summary>
    /// Receives only the hash; the plain value was handed out once and is never stored.
    /// </summary>
    Task SaveAsync(AccessToken token, CancellationToken ct);

    /// <summary>
    /// The owner goes with the id so a delete stays within that user's tokens.
    /// </summary>
    Task<bool> DeleteAsync(string id, string owner, CancellationToken ct);

    /// <summary>Registra el último uso, espaciado: no tiene por qué ser cada consulta.</summary>
    Task TouchAsync(string id, DateTimeOffset at, CancellationToken ct);
}
