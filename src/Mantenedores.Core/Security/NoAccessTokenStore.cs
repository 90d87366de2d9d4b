namespace Mantenedores.Core.Security;

/// <summary>
/// Implementacion nula de IAccessTokenStore para entornos sin persistencia (tests,
/// consoles). La API puede registrar su propio almacen; este evita dependencias.
/// </summary>
public sealed class NoAccessTokenStore : IAccessTokenStore
{
    public Task<IReadOnlyList<AccessToken>> ListAsync(string owner, CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<AccessToken>>([]);

    /// <summary>
    /// Lookups always miss, so a presented secret is never matched to a token or owner here.
    /// </summary>
    public Task<AccessToken?> FindByHashAsync(string hash, CancellationToken ct) =>
        Task.FromResult<AccessToken?>(null);

    /// <summary>
    /// Throws at the call itself, not through the returned task, because the method is not async.
    /// </summary>
    public Task SaveAsync(AccessToken token, CancellationToken ct) =>
        throw new NotSupportedException("Este almacén no guarda tokens.");

    /// <summary>
    /// Nothing is stored, so deletion always reports false.
    /// </summary>
    public Task<bool> DeleteAsync(string id, string owner, CancellationToken ct) =>
        Task.FromResult(false);

    public Task TouchAsync(string id, DateTimeOffset at, CancellationToken ct) =>
        Task.CompletedTask;
}
