using Mantenedores.Core.Services;

namespace Mantenedores.Core.Security;

/// <summary>
/// Perfiles de seguridad en caché y el acceso que resultan para cada usuario. Un cambio guardado
/// vacía la caché y se avisa a las demás instancias (alcance «security») para que recarguen.
/// </summary>
public sealed class SecurityService(ISecurityStore store, ChangeStamps? stamps = null)
{
    /// <summary>Alcance de las estampas de cambio de la seguridad.</summary>
    public const string Scope = "security";

    private readonly Lock _gate = new();
    private IReadOnlyList<SecurityProfile>? _profiles;
    private int _version;

    public ISecurityStore Store => store;

    /// <summary>Los perfiles del almacén; se leen una vez y quedan en caché hasta un cambio.</summary>
    public async Task<IReadOnlyList<SecurityProfile>> ProfilesAsync(CancellationToken ct)
    {
        int version;
        lock (_gate)
        {
            if (_profiles is { } cached) return cached;
            version = _version;
        }
        var profiles = await store.ListProfilesAsync(ct);
        // A change that lands during the read leaves the cache empty, so the next call reads again.
        lock (_gate)
        {
            if (version == _version) _profiles = profiles;
        }
        return profiles;
    }

    public async Task<UserAccess> AccessForAsync(string? username, IEnumerable<string> roles, bool isAdmin, CancellationToken ct)
        => UserAccess.For(username, roles, isAdmin, await ProfilesAsync(ct));

    /// <summary>Tras guardar perfiles o usuarios: vacía la caché y avisa a las demás instancias.</summary>
    public async Task ChangedAsync(CancellationToken ct)
    {
        Invalidate();
        if (stamps is not null) await stamps.PublishAsync(Scope, ct);
    }

    /// <summary>Vacía la caché sin avisar (el aviso llegó de otra instancia).</summary>
    public void Invalidate()
    {
        lock (_gate)
        {
            _version++;
            _profiles = null;
        }
    }
}
