using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Mantenedores.Api.Infrastructure;
using Mantenedores.Api.Licensing;
using Mantenedores.Core.Dashboards;
using Mantenedores.Core.Embed;
using Mantenedores.Core.Errors;
using Mantenedores.Core.Licensing;
using Mantenedores.Core.Security;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace Mantenedores.Api.Embed;

/// <summary>
/// Aplicaciones que llevan a los usuarios propios a mirar los datos del almacén
/// con un enlace efímero. El cliente firma un JWT recién llegado a la página
/// para abrir un chat sobre los datos de un usuario de la otra app; este servicio lo
/// valida, le da forma de sesión de Celdo y emite un token corto que el iframe consume.
///
/// Autorización: conceder una app le da su pantalla de Celdo a quien tenga el secreto —
/// y a partir de ahí hablar con el agente, que es donde vive el valor y donde se cobra la
/// IA. Por eso la administración y el canje de tokens van tras la licencia, y una sesión
/// deja de valer en cuanto el plan ya no incluye el módulo.
///
/// Las aplicaciones y el tope del plan se leen con una caché de 30 s para no multiplicar
/// las consultas en cada token y en cada recarga de la SPA.
///
/// El llamador se resuelve con <see cref="UserAccess.Embedded"/>: el perfil de la
/// aplicación fija el máximo de permisos y el token solo puede reducirlo. El chat vía
/// enlace se escribe como `app:nombre/usuario` en el historial.
/// </summary>
public sealed class EmbedAppService
{
    /// <summary>1 hora por token, con tolerancia de reloj de 60 s.</summary>
    public static readonly TimeSpan MaxTokenLifetime = TimeSpan.FromHours(1);
    /// <summary>
    /// The same skew serves lifetime validation and the one-hour cap in ExchangeAsync.
    /// </summary>
    private static readonly TimeSpan Skew = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan Ttl = TimeSpan.FromSeconds(30);

    /// <summary>Prefijo de las sesiones de embebido que emite <see cref="ExchangeAsync"/>.</summary>
    public const string SessionPrefix = "emb_";

    /// <summary>Cabeza del secreto visible (al firmar y en la consola): el servidor guarda
    /// solo el cifrado.</summary>
    public const string SecretPrefix = "csk_";

    public const int MaxNameLength = 100;
    public const int MaxResources = 50;
    public const int MaxSubLength = 200;

    /// <summary>Filtros por token.</summary>
    public const int MaxFilters = 10;

    /// <summary>Permisos que admite el claim `perm` del token; el máximo es el perfil de
    /// la aplicación, no se puede otorgar más de lo que él otorga.</summary>
    public static readonly IReadOnlyDictionary<string, DataOperation> PermissionNames =
        new Dictionary<string, DataOperation>(StringComparer.OrdinalIgnoreCase)
        {
            ["view"] = DataOperation.View,
            ["create"] = DataOperation.Create,
            ["edit"] = DataOperation.Update,
            ["delete"] = DataOperation.Delete,
            ["export"] = DataOperation.Export,
            ["import"] = DataOperation.Import,
            ["execute"] = DataOperation.Execute
        };

    /// <summary>
    /// Web defaults (camelCase, case-insensitive reads) shape stored sessions and row configs.
    /// Changing them breaks payloads already issued.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IEmbedAppStore _store;
    private readonly SecurityService _security;
    private readonly IDashboardStore _dashboards;
    private readonly LicenseService _license;
    private readonly IDataProtector _secrets;
    private readonly ITimeLimitedDataProtector _sessions;
    private readonly IReadOnlyList<string> _configuredOrigins;
    private readonly TimeProvider _clock;
    // Ajuste `embed.public-dashboards`: los tableros marcados como públicos son
    // accesibles sin sesión en /public/dashboards. Misma caché fina que la lista de apps
    // (30 s); cambiarlo invalida.
    private readonly IServiceSettings? _settings;
    /// <summary>
    /// Null means the next read goes to the store. A value older than Ttl is reloaded. Each entry is
    /// boxed whole, so a concurrent reader sees the old entry or the new one, never a mix of both.
    /// </summary>
    private StrongBox<(DateTimeOffset At, bool Value)>? _public;
    private StrongBox<(DateTimeOffset At, IReadOnlyList<EmbedApp> Apps, int? Limit)>? _cache;

    public EmbedAppService(
        IEmbedAppStore store, SecurityService security, IDashboardStore dashboards,
        LicenseService license, IDataProtectionProvider protection,
        IReadOnlyList<string> configuredOrigins, IServiceSettings? settings = null,
        TimeProvider? clock = null)
    {
        _store = store;
        _security = security;
        _dashboards = dashboards;
        _license = license;
        _configuredOrigins = configuredOrigins;
        _settings = settings;
        _clock = clock ?? TimeProvider.System;
        // Separate purpose strings keep secret ciphertexts and session tokens from being
        // unprotected as each other. Changing either string makes every stored secret or issued
        // session unreadable.
        _secrets = protection.CreateProtector("Celdo.EmbedApp.Secret");
        _sessions = protection.CreateProtector("Celdo.EmbedSession").ToTimeLimitedDataProtector();
    }

    /// <summary>Si los tableros públicos (`/public/dashboards`) están activados; la
    /// lectura se guarda 30 s.</summary>
    public async Task<bool> PublicDashboardsAsync(CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        if (_public?.Value is { } cached && now - cached.At < Ttl) return cached.Value;
        var value = _settings is not null
            && await _settings.GetAsync(PublicDashboardEndpoints.SettingName, ct) == "true";
        _public = new((now, value));
        return value;
    }

    public async Task SetPublicDashboardsAsync(bool enabled, CancellationToken ct)
    {
        // The licence is needed only to turn the setting on, so it can still be turned off after a
        // downgrade.
        if (enabled) await _license.RequireAsync(Feature.Embed, ct);
        if (_settings is null)
            throw new OperationNotAllowedException("Esta instalación no guarda ajustes del servicio.");
        // Off is stored as null, clearing the setting, which reads back as off.
        await _settings.SetAsync(PublicDashboardEndpoints.SettingName, enabled ? "true" : null, ct);
        // Dropping the cached flag makes the change visible at once instead of after up to 30 s.
        _public = null;
    }

    public async Task<EmbedAppList> ListAsync(CancellationToken ct)
    {
        var (apps, limit) = await StateAsync(ct);
        var items = apps.Select((a, i) => ViewOf(a, limit, i)).ToList();
        // A null limit means unlimited. Otherwise creation stops at the limit, counting locked
        // apps too.
        var canCreate = limit is null || apps.Count < limit;
        return new EmbedAppList(items, limit, canCreate);
    }

    /// <returns>La vista sin secreto y el secreto, que es el único momento en que se ve
    /// por completo.</returns>
    public async Task<(EmbedAppView App, string Secret)> CreateAsync(
        EmbedAppInput input, string createdBy, CancellationToken ct)
    {
        await _license.RequireAsync(Feature.Embed, ct);
        // Read fresh so the limit check does not count from a list up to 30 s old.
        var (apps, limit) = await StateAsync(ct, fresh: true);
        if (limit is { } max && apps.Count >= max)
        {
            var st = await _license.GetAsync(ct);
            throw new PlanLimitException(
                $"El plan {LicenseService.PlanName(st.Plan)} permite {max} aplicaciones que embeben. Pase a Empresa para sumar más.");
        }
        var (name, origins, profileId) = await ValidateAsync(input, null, ct);
        var (filterColumns, unfiltered) = ValidateRows(input, null);

        var now = _clock.GetUtcNow();
        var secret = NewSecret();
        var app = new EmbedApp
        {
            Id = NewId(),
            Name = name,
            Origins = origins,
            ProfileId = profileId,
            Enabled = input.Enabled ?? true,
            FilterColumns = filterColumns,
            Unfiltered = unfiltered,
            ProtectedSecret = _secrets.Protect(secret),
            SecretSetAt = now,
            CreatedBy = createdBy,
            CreatedAt = now,
            UpdatedAt = now
        };
        await _store.SaveAsync(app, ct);
        Invalidate();
        // This view passes no limit, so the new app is shown unlocked.
        return (ViewOf(app, null, 0), secret);
    }

    /// <summary>No cambia el secreto (rotar deja fuera a quien ya lo tuviera). Nombre y
    /// orígenes sí se pueden poner en vuelo: la lectura de la sesión compara el id de la
    /// aplicación, no el nombre impreso en el token.</summary>
    public async Task<EmbedAppView> UpdateAsync(
        string id, EmbedAppInput input, CancellationToken ct)
    {
        await _license.RequireAsync(Feature.Embed, ct);
        var current = await FindAsync(id, ct);
        var (name, origins, profileId) = await ValidateAsync(input, current, ct);
        var (filterColumns, unfiltered) = ValidateRows(input, current);

        var updated = current with
        {
            Name = name,
            Origins = origins,
            ProfileId = profileId,
            Enabled = input.Enabled ?? current.Enabled,
            FilterColumns = filterColumns,
            Unfiltered = unfiltered,
            UpdatedAt = _clock.GetUtcNow()
        };
        await _store.SaveAsync(updated, ct);
        Invalidate();
        // Re-listing recomputes the locked flag, which depends on the app's position and the plan.
        return (await ListAsync(ct)).Items.First(a => a.Id == id);
    }

    public async Task<string> RotateSecretAsync(string id, CancellationToken ct)
    {
        var current = await FindAsync(id, ct);
        var secret = NewSecret();
        var now = _clock.GetUtcNow();
        await _store.SaveAsync(current with
        {
            ProtectedSecret = _secrets.Protect(secret),
            SecretSetAt = now,
            UpdatedAt = now
        }, ct);
        Invalidate();
        return secret;
    }

    public async Task DeleteAsync(string id, CancellationToken ct)
    {
        if (!await _store.DeleteAsync(id, ct))
            throw new NotFoundException($"La aplicación '{id}' no existe.");
        Invalidate();
    }

    /// <summary>Lo que la política CORS deja pasar: los orígenes configurados en el
    /// servidor más los de las aplicaciones activas y dentro del tope del plan. Un origen
    /// retirado deja de valer al renovarse la caché, no cuando caduque su token.</summary>
    public async Task<IReadOnlyList<string>> AllowedOriginsAsync(CancellationToken ct)
    {
        var (apps, limit) = await StateAsync(ct);
        return _configuredOrigins
            .Concat(apps.Where((a, i) => a.Enabled && !IsLocked(limit, i)).SelectMany(a => a.Origins))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    // --------------------------------------------------------------------- token

    /// <summary>Una hora como mucho. No se promete la unicidad: un mismo
    /// `sub` puede tener varios chats.</summary>
    public async Task<EmbedSession> ExchangeAsync(string token, CancellationToken ct)
    {
        var plan = await _license.GetAsync(ct);
        if (!plan.Limits.Has(Feature.Embed))
            throw new PlanLimitException("Embeber en otras aplicaciones: disponible desde el plan Pro.");

        var handler = new JsonWebTokenHandler();
        JsonWebToken jwt;
        // This only parses the token, without checking the signature, to learn kid. Validation
        // happens below.
        try { jwt = handler.ReadJsonWebToken(token); }
        catch (Exception ex) when (ex is ArgumentException or SecurityTokenException)
        { throw new EmbedTokenException("El token no es un JWT válido."); }

        var (apps, limit) = await StateAsync(ct);
        var index = apps.ToList().FindIndex(a => a.Id == jwt.Kid);
        // Locking goes by position in the store's list. With a limit of 3, the app at index 3 (the
        // fourth) is refused even when enabled.
        if (index < 0 || apps[index] is { Enabled: false } || IsLocked(limit, index))
            throw new EmbedTokenException("La aplicación del token (kid) no existe, está desactivada o supera el tope del plan.");
        var app = apps[index];

        // The signing key is the app's own secret, so the app must be found from kid before
        // validating. Only that key and HS256 are tried.
        var result = await handler.ValidateTokenAsync(token, new TokenValidationParameters
        {
            ValidateIssuer = false,
            ValidateAudience = false,
            RequireExpirationTime = true,
            ValidateLifetime = true,
            ClockSkew = Skew,
            ValidAlgorithms = ["HS256"],
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_secrets.Unprotect(app.ProtectedSecret))) { KeyId = app.Id },
            TryAllIssuerSigningKeys = false
        });
        if (!result.IsValid)
            throw new EmbedTokenException(result.Exception is SecurityTokenExpiredException
                ? "El token venció." : "La firma del token no es válida.");

        var now = _clock.GetUtcNow();
        var expires = new DateTimeOffset(jwt.ValidTo, TimeSpan.Zero);
        // A token may end at most one hour plus the 60 s skew after now. At 12:00:00, an exp of
        // 13:01:00 passes and 13:01:01 is rejected. Only exp is checked here, not iat.
        if (expires - now > MaxTokenLifetime + Skew)
            throw new ValidationException("exp", "El token puede durar 1 hora como máximo.");

        var filters = Filters(jwt);
        // `sub` ends up after the '/' in `app:name/sub`. Control characters are refused so the
        // audit name stays one printable line.
        var sub = jwt.Subject?.Trim() ?? "";
        if (sub.Length == 0 || sub.Length > MaxSubLength || sub.Any(char.IsControl))
            throw new ValidationException("sub", $"El token necesita 'sub' (el usuario de la otra app), de hasta {MaxSubLength} caracteres.");
        // An overlong `name` is cut to 100 characters rather than rejected. A blank one falls back
        // to `sub` for display.
        var name = jwt.TryGetPayloadValue<string>("name", out var rawName) && !string.IsNullOrWhiteSpace(rawName)
            ? rawName.Trim()[..Math.Min(rawName.Trim().Length, MaxNameLength)]
            : null;

        // View is always granted, and `perm` can only add to it. One unknown name rejects the
        // whole token instead of being dropped.
        var ops = DataOperation.View;
        foreach (var p in Strings(jwt, "perm"))
            ops |= PermissionNames.TryGetValue(p, out var o)
                ? o
                : throw new ValidationException("perm", $"'{p}' no es un permiso válido. Use: {string.Join(", ", PermissionNames.Keys)}.");

        var resources = Strings(jwt, "res");
        // A single string is accepted as a one-item list. `"res": ""` therefore reaches the loop
        // and fails as an invalid resource.
        if (resources.Count is 0 or > MaxResources)
            throw new ValidationException("res", $"El token necesita 'res' con lo que puede abrir (de 1 a {MaxResources}).");

        // A dashboard entry also grants every table its widgets read, so the session can load the
        // board.
        var tables = new HashSet<string>(StringComparer.Ordinal);
        var boards = new HashSet<string>(StringComparer.Ordinal);
        foreach (var r in resources)
        {
            if (r.StartsWith("dashboard:", StringComparison.OrdinalIgnoreCase))
            {
                var id = r["dashboard:".Length..];
                // The prefix is matched in any case, but the id is passed on as written. The set
                // stores the id returned by the store.
                var b = await _dashboards.GetAsync(id, ct)
                    ?? throw new ValidationException("res", $"El dashboard '{id}' no existe.");
                boards.Add(b.Id);
                foreach (var w in b.Widgets) tables.Add(EmbedScope.TableKey(w.Connection, w.Schema, w.Table));
                continue;
            }
            if (r.StartsWith("table:", StringComparison.OrdinalIgnoreCase)
                && r["table:".Length..].Split('/') is [{ Length: > 0 } conn, { Length: > 0 } schema, { Length: > 0 } table])
            {
                tables.Add(EmbedScope.TableKey(conn, schema, table));
                continue;
            }
            throw new ValidationException("res", $"'{r}' no es válido. Use 'dashboard:<id>' o 'table:<conexión>/<esquema>/<tabla>'.");
        }

        // The secret's set time is stored in milliseconds so that a rotation ends earlier
        // sessions. ReadSessionAsync compares it against the app's current value.
        var payload = new EmbedSessionPayload(
            app.Id, app.SecretSetAt.ToUnixTimeMilliseconds(), sub, name,
            (int)ops, [.. tables], [.. boards],
            Filters: filters.Count > 0 ? filters : null);

        // The session expires at the token's exp, so it never outlives the token that opened it.
        var session = SessionPrefix + _sessions.Protect(
            JsonSerializer.Serialize(payload, Json), expires);
        return new EmbedSession(session, expires, app.Name, name ?? sub);
    }

    // ------------------------------------------------- resume (lo usa el middleware)

    /// <returns>Null cuando no es una sesión, caducó, la app fue retirada o rotó su
    /// secreto, o el plan ya no incluye el módulo. Cualquier caso negativo deja que el
    /// resto del pipeline corra con la CSP por defecto.</returns>
    public async Task<(EmbedApp App, EmbedSessionPayload Payload)?> ReadSessionAsync(
        string token, CancellationToken ct)
    {
        if (!token.StartsWith(SessionPrefix, StringComparison.Ordinal)) return null;
        EmbedSessionPayload? payload;
        // Unprotect throws CryptographicException on altered or expired input, which maps to null,
        // as for any non-session.
        try { payload = JsonSerializer.Deserialize<EmbedSessionPayload>(_sessions.Unprotect(token[SessionPrefix.Length..]), Json); }
        catch (CryptographicException) { return null; }
        if (payload is null) return null;

        var (apps, limit) = await StateAsync(ct);
        var index = apps.ToList().FindIndex(a => a.Id == payload.App);
        if (index < 0 || apps[index] is { Enabled: false } || IsLocked(limit, index)) return null;
        // Compared in milliseconds, the same unit the payload was written with in ExchangeAsync.
        if (apps[index].SecretSetAt.ToUnixTimeMilliseconds() != payload.SecretSetAt) return null;
        var plan = await _license.GetAsync(ct);
        // The plan is re-read on every request, so a downgrade ends sessions before their exp.
        if (!plan.Limits.Has(Feature.Embed)) return null;
        return (apps[index], payload);
    }

    // ------------------------------------------------ la lectura que usa el llamador

    /// <param name="username">La identidad del chat en el historial y en el ledger.</param>
    /// <remarks>El perfil de la aplicación fija el máximo; las operaciones, tablas,
    /// tableros y filtros del token solo pueden reducirlo. Los filtros por fila de la app
    /// se aplican cuando los hay.</remarks>
    public static UserAccess AccessFor(
        string username, IReadOnlyList<SecurityProfile> profiles,
        string profileId, EmbedSessionPayload p, EmbedRowConfig? rows = null)
        => UserAccess.Embedded(username,
            profiles.FirstOrDefault(x => x.Id == profileId),
            new EmbedScope(
                p.App,
                (DataOperation)p.Operations,
                p.Tables.ToHashSet(StringComparer.Ordinal),
                p.Dashboards.ToHashSet(StringComparer.Ordinal))
            {
                Filters = p.Filters ?? new Dictionary<string, string>(),
                // Claves en minúsculas y comparación ordinal: PostgreSQL pliega los
                // identificadores a minúsculas.
                FilterColumns = (rows?.FilterColumns ?? new Dictionary<string, string>())
                    .ToDictionary(kv => kv.Key.ToLowerInvariant(), kv => kv.Value, StringComparer.Ordinal),
                Unfiltered = (rows?.Unfiltered ?? []).Select(u => u.ToLowerInvariant()).ToHashSet(StringComparer.Ordinal)
            });

    /// <summary>La sesión serializada entera, con la identidad congelada del token.</summary>
    public static string SerializePayload(EmbedSessionPayload p) => JsonSerializer.Serialize(p, Json);

    public static EmbedSessionPayload? DeserializePayload(string json)
        => JsonSerializer.Deserialize<EmbedSessionPayload>(json, Json);

    /// <summary>Los filtros por fila de la aplicación, serializados.</summary>
    public static string SerializeRows(EmbedApp a) => JsonSerializer.Serialize(new EmbedRowConfig(a.FilterColumns, a.Unfiltered), Json);

    public static EmbedRowConfig DeserializeRows(string json) => JsonSerializer.Deserialize<EmbedRowConfig>(json, Json)!;

    /// <summary>
    /// The app's current name is used, so a rename changes the identity written after it. Names
    /// never hold '/', so the first '/' ends the app part.
    /// </summary>
    public static string UserName(EmbedApp app, EmbedSessionPayload p) => $"app:{app.Name}/{p.Sub}";

    // --------------------------------------------------------------------- privado

    /// <returns>El nombre recortado, los orígenes que devuelve
    /// <see cref="EmbedSetup.Validate"/> y el perfil ya comprobado.</returns>
    private async Task<(string Name, IReadOnlyList<string> Origins, string ProfileId)>
        ValidateAsync(EmbedAppInput input, EmbedApp? current, CancellationToken ct)
    {
        // A null input keeps the current value, while an empty string is rejected as blank.
        var name = (input.Name ?? current?.Name ?? "").Trim();
        if (name.Length is 0 or > MaxNameLength)
            throw new ValidationException("name", $"El nombre es obligatorio y de hasta {MaxNameLength} caracteres.");
        if (name.Contains('/'))
            throw new ValidationException("name", "El nombre no puede llevar '/' (se usa en la auditoría: app:nombre/usuario).");
        var (others, _) = await StateAsync(ct);
        // Names are unique regardless of case. The app being updated is excluded so it can keep
        // its own name.
        if (others.Where(a => a.Id != current?.Id).Any(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new ValidationException("name", $"Ya hay una aplicación '{name}'.");

        IReadOnlyList<string> origins;
        try
        {
            origins = EmbedSetup.Validate(new EmbedOptions
            {
                AllowedOrigins = (input.Origins ?? current?.Origins ?? []).ToList()
            });
        }
        catch (InvalidOperationException ex)
        { throw new ValidationException("origins", ex.Message.Replace("Embed:AllowedOrigins: ", "")); }
        if (origins.Count == 0)
            throw new ValidationException("origins", "Indique al menos un sitio desde donde se embebe, p. ej. https://portal.empresa.com.");

        var profileId = (input.ProfileId ?? current?.ProfileId ?? "").Trim();
        var profiles = await _security.ProfilesAsync(ct);
        if (!profiles.Any(p => p.Id == profileId))
            throw new ValidationException("profileId", "Elija el perfil con el máximo de permisos que dan sus tokens.");
        return (name, origins, profileId);
    }

    /// <summary>Valida los filtros por fila de la app: claves en la forma
    /// <c>esquema.tabla.filtro</c> con su columna, y tablas sin filtro como
    /// <c>esquema.tabla</c>, sin repetidas.</summary>
    private static (IReadOnlyDictionary<string, string> FilterColumns, IReadOnlyList<string> Unfiltered)
        ValidateRows(EmbedAppInput input, EmbedApp? current)
    {
        // Keys compare regardless of case, so a later key differing only in case overwrites the
        // earlier one.
        var filters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, column) in input.FilterColumns ?? current?.FilterColumns ?? new Dictionary<string, string>())
        {
            var k = key.Trim();
            // Three non-empty parts are needed, e.g. `ventas.pedido.cliente_id`. `ventas.pedido`
            // alone is rejected.
            if (k.Split('.') is not [{ Length: > 0 }, { Length: > 0 }, { Length: > 0 }] || string.IsNullOrWhiteSpace(column))
                throw new ValidationException("filterColumns", $"'{key}' no es válido. Use esquema.tabla.filtro = columna, p. ej. ventas.pedido.cliente_id = id_cliente.");
            filters[k] = column.Trim();
        }
        var unfiltered = new List<string>();
        foreach (var raw in input.Unfiltered ?? current?.Unfiltered ?? [])
        {
            var u = raw.Trim();
            // Blank entries are skipped silently rather than rejected.
            if (u.Length == 0) continue;
            if (u.Split('.') is not [{ Length: > 0 }, { Length: > 0 }])
                throw new ValidationException("unfiltered", $"'{raw}' no es válido. Use esquema.tabla, p. ej. ventas.categoria.");
            // Duplicates are dropped regardless of case, keeping the first spelling.
            if (!unfiltered.Contains(u, StringComparer.OrdinalIgnoreCase)) unfiltered.Add(u);
        }
        return (filters, unfiltered);
    }

    /// <summary>Los filtros del claim `filters`: vacío cuando el token no los trae.</summary>
    private static Dictionary<string, string> Filters(JsonWebToken jwt)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A `filters` claim that is present but null is an error. Only an absent claim means no
        // filters.
        var declared = jwt.Claims.Any(c => c.Type == "filters");
        if (!jwt.TryGetPayloadValue<JsonElement>("filters", out var value)
            || value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return declared ? throw NotObject() : result;
        if (value.ValueKind is not JsonValueKind.Object) throw NotObject();
        foreach (var prop in value.EnumerateObject())
        {
            string? v = prop.Value.ValueKind switch
            {
                JsonValueKind.String => prop.Value.GetString(),
                JsonValueKind.Number => prop.Value.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => throw new ValidationException("filters", $"El filtro '{prop.Name}' debe ser un texto, un número o sí/no.")
            };
            // Filter names reuse the 100-character name cap and values the 200-character `sub`
            // cap. v is non-null because a String element returns its text.
            if (prop.Name.Trim().Length is 0 or > MaxNameLength || v!.Length is 0 or > MaxSubLength)
                throw new ValidationException("filters", $"El filtro '{prop.Name}' necesita un nombre y un valor (hasta 200 caracteres).");
            result[prop.Name.Trim()] = v;
        }
        // Counted after trimming and case-insensitive merging, so "Id" and "id" count once and the
        // last one wins.
        if (result.Count > MaxFilters)
            throw new ValidationException("filters", $"Hasta {MaxFilters} filtros por token.");
        return result;
        static ValidationException NotObject()
            => new("filters", "'filters' debe ser un objeto, p. ej. { \"cliente_id\": 42 }.");
    }

    private async Task<EmbedApp> FindAsync(string id, CancellationToken ct)
        => (await StateAsync(ct, fresh: true)).Apps.FirstOrDefault(a => a.Id == id)
           ?? throw new NotFoundException($"La aplicación '{id}' no existe.");

    private async Task<(IReadOnlyList<EmbedApp> Apps, int? Limit)> StateAsync(
        CancellationToken ct, bool fresh = false)
    {
        var now = _clock.GetUtcNow();
        if (!fresh && _cache?.Value is { } cached && now - cached.At < Ttl)
            return (cached.Apps, cached.Limit);
        var apps = await _store.ListAsync(ct);
        // The limit comes from the licence. Null means no cap on apps.
        var limit = (await _license.GetAsync(ct)).Limits.EmbedApps;
        _cache = new((now, apps, limit));
        return (apps, limit);
    }

    public void Invalidate() => _cache = null;

    /// <summary>
    /// With a limit of 2, indexes 0 and 1 are usable and 2 onwards are locked. A null limit locks
    /// nothing.
    /// </summary>
    private static bool IsLocked(int? limit, int index) => limit is { } max && index >= max;

    private static EmbedAppView ViewOf(EmbedApp a, int? limit, int index)
        => new(a.Id, a.Name, a.Origins, a.ProfileId, a.Enabled, IsLocked(limit, index),
               a.SecretSetAt, a.CreatedBy, a.CreatedAt, a.FilterColumns, a.Unfiltered);

    private static List<string> Strings(JsonWebToken jwt, string claim)
    {
        // A missing claim gives an empty list. Empty `perm` then means View only, and empty `res`
        // is an error.
        if (!jwt.TryGetPayloadValue<JsonElement>(claim, out var value)) return [];
        return value.ValueKind switch
        {
            JsonValueKind.Array => value.EnumerateArray().Select(x =>
                x.ValueKind == JsonValueKind.String ? x.GetString()!.Trim()
                    : throw new ValidationException(claim, $"'{claim}' debe ser una lista de textos."))
                .Where(x => x.Length > 0).ToList(),
            JsonValueKind.String => [value.GetString()!.Trim()],
            _ => throw new ValidationException(claim, $"'{claim}' debe ser una lista de textos.")
        };
    }

    private static string NewSecret()
        => SecretPrefix + Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// 8 random bytes give 16 lowercase hex characters. This id is what tokens send as kid.
    /// </summary>
    private static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
}
