using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using Mantenedores.Api.Auth;
using Mantenedores.Core.Connections;
using Mantenedores.Core.Errors;
using Mantenedores.Core.Licensing;
using Mantenedores.Core.Security;
using Mantenedores.Metadata;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace Mantenedores.Api.Licensing;

// El cálculo del estado del plan, compartido por el widget, los cupos y los
// límites del catálogo. Lee las mismas fuentes que la escritura, para que las
// reglas no puedan diferir.
public sealed class LicenseService : IPlanScope
{
    public const int GraceDays = 14;

    // Prueba única de 30 días con Pro completo.
    public const int TrialDays = 30;

    public const string LicenseSetting = "license.key";
    public const string TrialSetting = "license.trial";
    public const string TablesSetting = "license.free-tables";

    private static readonly TimeSpan Ttl = TimeSpan.FromSeconds(30);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly TimeProvider _clock;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly IServiceSettings _settings;
    private readonly IConnectionStore _connections;
    private readonly ISecurityStore _security;
    private readonly IOptions<AuthOptions> _auth;
    private readonly IOptions<LicenseOptions> _options;
    private readonly IReadOnlyList<string> _businessFeaturesInUse;
    /// <summary>
    /// The timestamp is compared against Ttl. A null value forces a recompute on the next read.
    /// </summary>
    private (DateTimeOffset At, PlanStatus Status, IReadOnlySet<string>? Seats)? _cached;

    public LicenseService(
        IServiceSettings settings,
        IConnectionStore connections,
        ISecurityStore security,
        IOptions<AuthOptions> auth,
        IOptions<LicenseOptions> options,
        IReadOnlyList<string> businessFeaturesInUse,
        TimeProvider? clock = null)
    {
        _settings = settings;
        _connections = connections;
        _security = security;
        _auth = auth;
        _options = options;
        _businessFeaturesInUse = businessFeaturesInUse;
        _clock = clock ?? TimeProvider.System;
    }

    // El último estado calculado, sin esperar.
    public PlanStatus? Current => _cached?.Status;

    public async Task<PlanStatus> GetAsync(CancellationToken ct)
        => (await StateAsync(ct)).Status;

    // Un cambio escrito fuera de este servicio no debe esperar al caché: la
    // licencia caduca y los cupos cuentan usuarios y conexiones.
    public void Invalidate() => _cached = null;

    // El acceso efectivo: el plan, y en Free la conexión y las tablas que le
    // tocan — compartidas por todas las instalaciones Free. Los catálogos del
    // resto quedan bloqueados antes de llegar a la base. El plan `null` es la
    // API usada como librería, donde manda lo que haya configurado.
    public async ValueTask<PlanAccess> CurrentAsync(CancellationToken ct)
    {
        var status = await GetAsync(ct);
        // A null connection limit means no restriction, so both connection and tables are passed
        // as null.
        return status.Limits.Connections is null
            ? new PlanAccess(null, null, status.Plan)
            : new PlanAccess(
                status.FreeConnection ?? "",
                status.Selection.Tables.Select(t => t.ToLowerInvariant()).ToHashSet(),
                status.Plan);
    }

    // Siembra la elección con tablas que calcen de forma inequívoca: Free trae
    // todo lo que quepa. Un conjunto más grande que el cupo, u otra conexión
    // de donde saldrían esas tablas, queda sin elegir.
    public async ValueTask<PlanAccess> SelectAllIfFitsAsync(
        string connection, IReadOnlyCollection<string> tables, CancellationToken ct)
    {
        var status = await GetAsync(ct);
        if (status.NeedsTableSelection
            && status.Limits.Tables is { } max
            && tables.Count > 0 && tables.Count <= max
            && string.Equals(status.FreeConnection, connection, StringComparison.OrdinalIgnoreCase))
        {
            var permitted = tables.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Only tables from the offered set can pass the existence check.
            await AddFreeTablesAsync(tables, permitted.Contains, ct);
        }

        return await CurrentAsync(ct);
    }

    public async Task RequireAsync(Feature feature, CancellationToken ct)
    {
        var status = await GetAsync(ct);
        if (!status.Limits.Has(feature))
        {
            throw new PlanLimitException(
                $"{FeatureName(feature)}: disponible desde el plan {PlanName(PlanLimits.Requires(feature))}.");
        }
    }

    // null: cabe todo el que pueda entrar.
    public async Task<bool> HasSeatAsync(string username, CancellationToken ct)
    {
        var seats = (await StateAsync(ct)).Seats;
        // Names are trimmed and lowercased the same way ActiveUsersAsync builds them, so matching
        // does not depend on case or spacing.
        return seats is null || seats.Contains(username.Trim().ToLowerInvariant());
    }

    // La compuerta de la escritura: quien no tiene lugar no puede entrar, aun
    // si llega hablándole directo a la API.
    public async Task EnsureSeatAsync(string username, CancellationToken ct)
    {
        if (!await HasSeatAsync(username, ct))
        {
            var status = await GetAsync(ct);
            throw UsersLimit(status);
        }
    }

    // Estricto: dos usuarios a la vez con un cupo de uno se cuelan si se
    // acepta al que viene justo cuando queda una plaza.
    public async Task EnsureRoomForUserAsync(CancellationToken ct)
    {
        var status = await GetAsync(ct);
        if (status.Limits.Users is not { } max)
        {
            return;
        }

        // This uses `>=` so that with a limit of 3 and 3 active users, adding a fourth fails.
        if (await ActiveUsersAsync(ct) is { } users && users.Count >= max)
        {
            throw UsersLimit(status);
        }
    }

    public async Task EnsureRoomForConnectionAsync(CancellationToken ct)
    {
        var status = await GetAsync(ct);
        // With a limit of 1, creating a second connection is refused once one exists.
        if (status.Limits.Connections is { } max
            && (await _connections.ListAsync(ct)).Count >= max)
        {
            throw new PlanLimitException(
                $"El plan {PlanName(status.Plan)} permite {max} conexión. Pase a Pro para agregar más.");
        }
    }

    // Lo que la licencia paga: las inactivas no cuentan.
    public async Task<int> ActiveUserCountAsync(CancellationToken ct)
        => (await ActiveUsersAsync(ct)).Count;

    // Una clave vale mientras está firmada y dentro de su gracia. Invalida el
    // caché: el estado del plan ya cambió.
    public async Task<PlanStatus> SetLicenseAsync(string key, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            // A blank key removes the stored license.
            await _settings.SetAsync(LicenseSetting, null, ct);
        }
        else
        {
            // A key that fails verification throws here and is not stored.
            var license = LicenseKey.Verify(key, TrustedLicenseKeys.All);
            // A key still within its grace can be saved. It is rejected only once expiry plus
            // GraceDays has passed.
            if (license.ExpiresAt is { } expires
                && expires.AddDays(GraceDays) < _clock.GetUtcNow())
            {
                throw new ValidationException(
                    "license", $"La licencia venció el {expires:yyyy-MM-dd}.");
            }

            await _settings.SetAsync(LicenseSetting, key.Trim(), ct);
        }

        Invalidate();
        return await GetAsync(ct);
    }

    // Solo si no hay licencia ni prueba usadas: una vez, para siempre.
    public async Task<PlanStatus> StartTrialAsync(CancellationToken ct)
    {
        var status = await GetAsync(ct);
        if (!status.TrialAvailable)
        {
            throw new ValidationException(
                "trial", "La prueba Pro ya se usó en esta instalación o hay una licencia activa.");
        }

        // The round-trip format keeps the offset, so ComputeAsync reads back the same instant.
        await _settings.SetAsync(TrialSetting, _clock.GetUtcNow().ToString("O"), ct);
        Invalidate();
        return await GetAsync(ct);
    }

    // La conexión y el cupo de tablas del plan Free: compartidos por las
    // instalaciones Free, decididos desde esta. `exists` confirma cada tabla
    // contra la edición de la base — no se confía en el navegador. Las tablas
    // se suman a las ya elegidas.
    public async Task<PlanStatus> AddFreeTablesAsync(
        IReadOnlyCollection<string> tables, Func<string, bool> exists, CancellationToken ct)
    {
        var status = await GetAsync(ct);
        if (status.Limits.Tables is not { } max)
        {
            throw new ValidationException(
                "tables", "Solo el plan Gratis elige tablas: su plan las incluye todas.");
        }

        if (status.FreeConnection is null)
        {
            throw new ValidationException("tables", "Cree primero la conexión.");
        }

        // Names are trimmed, lowercased and deduplicated before checking, so "Foo " and "foo"
        // count as one table.
        var requested = tables
            .Select(t => t.Trim().ToLowerInvariant())
            .Where(t => t.Length > 0)
            .Distinct()
            .ToList();
        if (requested.FirstOrDefault(t => !exists(t)) is { } missing)
        {
            throw new ValidationException(
                "tables", $"La tabla '{missing}' no existe en '{status.FreeConnection}'.");
        }

        // Tables that are already chosen and requested again do not use up the quota a second
        // time.
        var selected = status.Selection.Tables.Concat(requested)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (selected.Count > max)
        {
            throw new ValidationException(
                "tables",
                $"El plan Gratis permite {max} tablas: quedan {max - status.Selection.Tables.Count} por elegir.");
        }

        var selection = new FreeSelection(
            status.FreeConnection, selected, status.Selection.LockedAt ?? _clock.GetUtcNow());
        await _settings.SetAsync(TablesSetting, JsonSerializer.Serialize(selection, Json), ct);
        Invalidate();
        return await GetAsync(ct);
    }

    // Las funciones que usa esta instalación y solo Empresa cubre: el servidor
    // no arranca si el plan no las paga.
    public static IReadOnlyList<string> BusinessFeatures(
        IConfiguration config, AuthMode mode, int plugins)
    {
        var list = new List<string>();
        if (mode == AuthMode.Jwt)
        {
            list.Add("inicio de sesión con proveedor de identidad (Auth:Mode=Jwt)");
        }

        var metadata = config.GetSection("Metadata").Get<MetadataOptions>();
        // Metadata with no section, or stored in File or Sqlite, does not count as a Business
        // feature.
        if (metadata is not null
            && metadata.Provider is not (MetadataProvider.File or MetadataProvider.Sqlite))
        {
            list.Add("metadata en PostgreSQL o SQL Server (Metadata:Provider)");
        }

        var protection = config.GetSection("DataProtection").Get<DataProtectionSettings>();
        if (protection?.KeyStore == KeyStore.Database)
        {
            list.Add("llaves de cifrado en la base (DataProtection:KeyStore=Database)");
        }

        if (string.Equals(config["Cache:Provider"], "Redis", StringComparison.OrdinalIgnoreCase))
        {
            list.Add("caché compartida en Redis (Cache:Provider=Redis)");
        }

        if (plugins > 0)
        {
            list.Add("motores como plugins (Providers:PluginsDirectory)");
        }

        if (config["Telemetry:OtlpEndpoint"] is { Length: > 0 })
        {
            list.Add("OpenTelemetry (Telemetry:OtlpEndpoint)");
        }

        return list;
    }

    public static string PlanName(Plan plan) => plan switch
    {
        Plan.Free => "Gratis",
        Plan.Pro => "Pro",
        _ => "Empresa",
    };

    // Para los mensajes: nombrar la acción ("importar actualizando"), no el
    // enum ni la pantalla.
    public static string FeatureName(Feature feature) => feature switch
    {
        Feature.Profiles => "Perfiles y permisos",
        Feature.AllFormats => "Excel, JSON y XML",
        Feature.ImportUpsert => "Importar actualizando por clave",
        Feature.Notifications => "Avisos por correo",
        Feature.Actions => "Botones con procedimientos",
        Feature.CopySettings => "Copiar ajustes entre conexiones",
        Feature.Ai => "IA por MCP y tokens de acceso",
        Feature.Embed => "Embeber en otras aplicaciones",
        Feature.Sso => "Inicio de sesión con proveedor de identidad",
        _ => "Varias instancias, metadata compartida, Redis, plugins y OpenTelemetry",
    };

    private static PlanLimitException UsersLimit(PlanStatus status)
        => new($"El plan {PlanName(status.Plan)} permite {status.Limits.Users} usuarios. Pase a un plan mayor para sumar más.");

    // Qué usuarios tienen lugar: con cupo y en Local, los primeros activos
    // hasta llenarlo. Se recalcula a lo sumo cada 30 segundos.
    private async Task<(DateTimeOffset At, PlanStatus Status, IReadOnlySet<string>? Seats)> StateAsync(CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        if (_cached is { } cached && now - cached.At < Ttl)
        {
            return cached;
        }

        await _lock.WaitAsync(ct);
        try
        {
            // This is checked again under the lock, so callers that waited reuse the state one of
            // them just computed instead of recomputing it.
            if (_cached is { } again && now - again.At < Ttl)
            {
                return again;
            }

            var status = await ComputeAsync(now, ct);
            IReadOnlySet<string>? seats = null;
            // Seats are only limited with Local auth. With a null set, HasSeatAsync admits
            // everyone.
            if (status.Limits.Users is { } max && _auth.Value.Mode == AuthMode.Local)
            {
                var names = await ActiveUsersAsync(ct);
                // With a limit of 3 and five active users, only the first three in
                // ActiveUsersAsync order get a seat.
                seats = names.Take(max).ToHashSet(StringComparer.OrdinalIgnoreCase);
            }

            var state = (now, status, seats);
            _cached = state;
            return state;
        }
        finally
        {
            _lock.Release();
        }
    }

    // La clave del archivo gana; si no, la que se cargó en la pantalla. Firma,
    // plan y vigencia se verifican localmente, sin internet.
    private async Task<PlanStatus> ComputeAsync(DateTimeOffset now, CancellationToken ct)
    {
        // A configured key overrides the stored one, so a key saved through SetLicenseAsync has no
        // effect while the option is set.
        var configured = _options.Value.Key.Trim();
        var key = configured.Length > 0
            ? configured
            : await _settings.GetAsync(LicenseSetting, ct);
        var source = configured.Length > 0 ? "config" : key is null ? "none" : "stored";

        LicenseInfo? license = null;
        string? error = null;
        var plan = Plan.Free;
        var inGrace = false;
        DateTimeOffset? gracesEnd = null;
        if (key is not null)
        {
            try
            {
                license = LicenseKey.Verify(key, TrustedLicenseKeys.All);
                // A key without an expiry never lapses. If a key expired and the grace is 14 days,
                // the plan holds until expiry plus 14 days, and after that it falls back to Free
                // with an error.
                if (license.ExpiresAt is not { } expires || now <= expires)
                {
                    plan = license.Plan;
                }
                else if (now <= expires.AddDays(GraceDays))
                {
                    plan = license.Plan;
                    inGrace = true;
                    gracesEnd = expires.AddDays(GraceDays);
                }
                else
                {
                    error = $"La licencia venció el {expires:yyyy-MM-dd}.";
                }
            }
            catch (ValidationException ex)
            {
                // A key that fails verification leaves the plan at Free and shows the first
                // validation message instead of throwing.
                error = ex.Errors.Values.FirstOrDefault() ?? ex.Message;
            }
        }

        DateTimeOffset? trialEnd = null;
        var stored = await _settings.GetAsync(TrialSetting, ct);
        if (stored is not null && DateTimeOffset.TryParse(stored, out var startedAt))
        {
            trialEnd = startedAt.AddDays(TrialDays);
        }

        // The trial only applies when no key verified. An expired key past its grace still leaves
        // `license` set, which blocks both the trial and a later trial start.
        if (plan == Plan.Free && license is null && trialEnd is { } trialEnds && now < trialEnds)
        {
            plan = Plan.Pro;
            source = "trial";
        }

        // Any stored trial value counts as used, even one that does not parse as a date.
        var trialAvailable = stored is null && license is null;
        var limits = PlanLimits.For(
            plan, license is not null && license.Plan == plan ? license.Users : null);
        var selection = await _settings.GetAsync(TablesSetting, ct) is { } saved
            ? JsonSerializer.Deserialize<FreeSelection>(saved, Json) ?? new FreeSelection(null, [], null)
            : new FreeSelection(null, [], null);

        // La instalación Free es una: apunta a la conexión que ya tenga tablas
        // elegidas o a la primera en orden estable; el resto queda fuera.
        string? freeConnection = null;
        if (limits.Connections is not null)
        {
            var connections = (await _connections.ListAsync(ct))
                .OrderBy(c => c.Id, StringComparer.Ordinal)
                .ToList();
            // The connection that already holds the chosen tables wins, matched ignoring case.
            // Otherwise the first by ordinal Id is used, so the choice stays the same across
            // restarts.
            freeConnection = connections.FirstOrDefault(c =>
                    string.Equals(c.Id, selection.Connection, StringComparison.OrdinalIgnoreCase))?.Id
                ?? connections.FirstOrDefault()?.Id;
        }

        // This relies on Business being the highest value of Plan.
        var notPaid = plan < Plan.Business
            ? _businessFeaturesInUse
            : Array.Empty<string>();

        return new PlanStatus(
            plan, limits, license, source, error, inGrace, gracesEnd, trialEnd,
            trialAvailable, notPaid, selection, freeConnection);
    }

    /// <summary>
    /// Configured users come first, then active stored users not already listed, in ordinal order.
    /// StateAsync hands seats to the first entries up to the limit, so this order decides who keeps
    /// access when there are more users than seats.
    /// </summary>
    private async Task<List<string>> ActiveUsersAsync(CancellationToken ct)
    {
        var names = _auth.Value.Users.Select(u => u.Username.Trim().ToLowerInvariant()).ToList();

        // Order buffers the whole sequence before anything is added, so the duplicate check only
        // sees the configured names.
        names.AddRange((await _security.ListUsersAsync(ct))
            .Where(u => u.Active)
            .Select(u => u.Username.ToLowerInvariant())
            .Where(n => !names.Contains(n))
            .Order(StringComparer.Ordinal));

        return names;
    }
}
