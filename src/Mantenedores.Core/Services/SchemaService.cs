using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Dapper;
using Mantenedores.Core.Connections;
using Mantenedores.Core.Errors;
using Mantenedores.Core.Licensing;
using Mantenedores.Core.Overrides;
using Mantenedores.Core.Providers;
using Mantenedores.Core.Schema;
using Mantenedores.Core.Security;

namespace Mantenedores.Core.Services;

/// <summary>
/// Lee el schema real de cada conexión, aplica los ajustes guardados y cachea el resultado por
/// conexión para no re-consultar el catálogo en cada request.
/// </summary>
public sealed class SchemaService
{
    private readonly IConnectionStore _connections;
    private readonly ProviderRegistry _providers;
    private readonly IPlanScope _plan;
    private readonly ISchemaCache _shared;
    private readonly ChangeStamps _stamps;
    private readonly SecretResolver _secrets;
    private readonly PoolOptions _pool;
    private readonly IAccessContext _access;
    // Cachea la cadena ya resuelta y con el pooling del proveedor aplicado: no cambia entre requests.
    private readonly ConcurrentDictionary<(DatabaseEngine Engine, string ConnectionString), string> _pooled = new();
    private readonly IOverrideStore _overrides;
    private readonly ISchemaSnapshotStore _snapshots;
    /// <summary>
    /// Keys ignore case, so "Ventas" and "ventas" share one cached load.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<DatabaseSchema>>> _raw = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Lazy<Task<DatabaseSchema>>> _applied = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Lazy<Task<IReadOnlyList<RoutineInfo>>>> _routines = new(StringComparer.OrdinalIgnoreCase);

    public SchemaService(
        IConnectionStore store,
        ProviderRegistry providers,
        IOverrideStore? overrides = null,
        ISchemaSnapshotStore? snapshots = null,
        SecretResolver? secrets = null,
        IAccessContext? access = null,
        PoolOptions? pool = null,
        ChangeStamps? stamps = null,
        ISchemaCache? shared = null,
        IPlanScope? plan = null)
    {
        _connections = store;
        _providers = providers;
        // Every optional dependency falls back to a default instance, so the fields are never
        // null.
        _plan = plan ?? new NoPlanScope();
        _shared = shared ?? new NoSchemaCache();
        _stamps = stamps ?? new ChangeStamps();
        _secrets = secrets ?? new SecretResolver();
        _pool = pool ?? new PoolOptions();
        _access = access ?? new UnrestrictedAccess();
        _overrides = overrides ?? new NoOverrideStore();
        _snapshots = snapshots ?? new NoSnapshotStore();
    }

    /// <summary>
    /// El alcance del plan administrado para el request actual.
    /// </summary>
    public ValueTask<PlanAccess?> PlanAsync(CancellationToken ct) => _plan.CurrentAsync(ct);

    /// <summary>
    /// El acceso del request actual. Lo resuelve <see cref="IAccessContext"/>.
    /// </summary>
    public ValueTask<UserAccess> AccessAsync(CancellationToken ct) => _access.CurrentAsync(ct);

    /// <summary>
    /// La cadena de conexión tal como debe usarse contra la base de datos: secretos resueltos del
    /// almacén y pooling aplicado. Resuelve una sola vez por (motor, cadena) y reusa el resultado.
    /// No modifica lo que se guarda en el almacén.
    /// </summary>
    public string ConnectionStringFor(ConnectionDefinition def)
    {
        // Secrets are resolved on every call, and the key uses the resolved value. A changed
        // secret gets its own entry instead of reusing the old pooled string.
        var resolved = _secrets.Resolve(def.ConnectionString);
        return _pooled.GetOrAdd((def.Engine, resolved),
            key => _providers.Get(key.Engine).ApplyPool(key.ConnectionString, _pool));
    }

    /// <summary>
    /// El almacén de ajustes, expuesto para que otras vistas (como la de diff) puedan guardar un
    /// ajuste sin volver a pedirlo por el constructor.
    /// </summary>
    public IOverrideStore Overrides => _overrides;

    /// <summary>
    /// El almacén de snapshots, expuesto por la misma razón que <see cref="Overrides"/>: la vista de
    /// diff necesita poder aceptar el schema actual sin recibir una dependencia por el constructor.
    /// </summary>
    public ISchemaSnapshotStore Snapshots => _snapshots;

    /// <summary>
    /// La primera vez que se consulta una conexión no hay snapshot todavía: se toma uno y el diff
    /// queda vacío a propósito. La línea base es el schema crudo, sin ajustes aplicados.
    /// </summary>
    public async Task<SchemaDiffResult> GetDiffAsync(string connectionId, CancellationToken ct)
    {
        var raw = await GetRawSchemaAsync(connectionId, ct);
        var current = SchemaSnapshot.From(raw);
        var stored = await _snapshots.GetAsync(connectionId, ct);

        // The first snapshot is built locally from the values just saved, so the first diff
        // compares current against itself and comes out empty.
        if (stored is null)
        {
            await _snapshots.SaveAsync(connectionId, current, user: null, ct);
            stored = new StoredSnapshot(current, DateTimeOffset.UtcNow, TakenBy: null);
        }

        // El diff se mide contra la base cruda (sin ajustes): el snapshot que guarda «Aceptar» es de
        // esa misma base, así que sus pares se corresponden.
        var ctx = await GetUnrestrictedContextAsync(connectionId, ct);
        // Los avisos de ajustes salen del schema con los ajustes aplicados, sin recorte por acceso
        // ni por plan.
        var applied = ctx.Schema;
        var changes = SchemaDiff.Compare(stored.Snapshot, current);

        // Bajo un acceso restringido se quitan de la lista los cambios de tablas y columnas que ese
        // acceso no puede ver, y no se devuelven avisos de ajustes.
        var access = await _access.CurrentAsync(ct);
        if (access.Unrestricted)
        {
            return new SchemaDiffResult(
                stored.TakenAt, stored.TakenBy, changes,
                applied.OverrideWarnings, OverrideApplier.Orphans(raw, await _overrides.ListAsync(connectionId, ct)));
        }

        var id = ctx.Definition.Id;
        if (!access.CanSeeConnection(id))
        {
            // Same message as for a connection that does not exist, so the two cases look
            // identical to this caller.
            throw new NotFoundException($"La conexión '{connectionId}' no existe.");
        }
        // A change stays only if its table is viewable. For a column change, that column must be
        // viewable too.
        var visible = changes
            .Where(c => access.Table(id, c.Schema, c.Table).HasFlag(DataOperation.View)
                && (c.Column is null || access.Column(id, c.Schema, c.Table, c.Column).HasFlag(DataOperation.View)))
            .ToList();

        return new SchemaDiffResult(stored.TakenAt, stored.TakenBy, visible, Array.Empty<string>(), Array.Empty<OverrideTable>());
    }

    /// <summary>
    /// Acepta el schema actual como la nueva línea base que mira el diff: el administrador revisó los
    /// cambios y decide que cuentan como configuración, para que el aviso deje de aparecer.
    /// </summary>
    public async Task<SchemaDiffResult> AcceptSchemaAsync(string connectionId, string? user, CancellationToken ct)
    {
        // Se guarda la base cruda, la misma contra la que se mide el diff.
        var raw = await GetRawSchemaAsync(connectionId, ct);
        await _snapshots.SaveAsync(connectionId, SchemaSnapshot.From(raw), user, ct);
        // The diff is recomputed against the baseline just saved, from the same cached raw schema.
        return await GetDiffAsync(connectionId, ct);
    }

    /// <summary>
    /// El contexto del request actual: el schema con ajustes, acotado a las tablas del plan y
    /// filtrado por el acceso actual. Si el acceso recorta algo, <c>Labels</c> lleva además las
    /// tablas que <see cref="UserAccess.ScopeLabelTables"/> devuelve de entre las que quedaron fuera.
    /// </summary>
    public async Task<ConnectionContext> GetContextAsync(string connectionId, CancellationToken ct)
    {
        var full = await GetUnrestrictedContextAsync(connectionId, ct);
        var access = await _access.CurrentAsync(ct);
        // Unrestricted access skips the per-connection visibility check.
        if (!access.Unrestricted && !access.CanSeeConnection(full.Definition.Id))
        {
            throw new NotFoundException($"La conexión '{connectionId}' no existe.");
        }

        var plan = await _plan.CurrentAsync(ct);
        plan.EnsureConnection(full.Definition.Id);
        // An empty table list asks the plan to select all tables when they fit. A null list means
        // the plan does not restrict tables at all, as the check below relies on.
        if (plan.Tables is { Count: 0 })
        {
            plan = await _plan.SelectAllIfFitsAsync(full.Definition.Id, full.Schema.Tables.Select(t => PlanAccess.Key(t.Schema, t.Name)).ToList(), ct);
        }

        var scoped = plan.Tables is null ? full.Schema : RestrictTables(full.Schema, plan);
        var filtered = access.Restrict(full.Definition.Id, scoped);
        // Restrict returns the same instance when it cut nothing. In that case Labels stays null.
        if (ReferenceEquals(filtered, scoped))
        {
            return full with { Schema = scoped };
        }

        var seen = filtered.Tables.Select(t => (t.Schema, t.Name)).ToHashSet();
        var labels = filtered with
        {
            Tables = [.. filtered.Tables, .. access.ScopeLabelTables(filtered.Tables, scoped.Tables.Where(t => !seen.Contains((t.Schema, t.Name))))],
        };
        return full with { Schema = filtered, Labels = labels };
    }

    /// <summary>
    /// El contexto con los ajustes aplicados y sin ningún recorte por acceso ni por plan.
    /// </summary>
    public async Task<ConnectionContext> GetUnrestrictedContextAsync(string connectionId, CancellationToken ct)
    {
        var (def, provider) = await DefinitionAsync(connectionId, ct);

        var schema = await Cached(_applied, def.Id, async () =>
        {
            // The inner raw load and the override read use CancellationToken.None because the
            // applied load is shared by every waiter, and one caller cancelling must not fault it
            // for the rest.
            var raw = await Cached(_raw, def.Id, () => LoadRawAsync(def, provider), CancellationToken.None);
            var overrides = await _overrides.ListAsync(def.Id, CancellationToken.None);
            return OverrideApplier.Apply(raw, overrides);
        }, ct);

        return new ConnectionContext(def, provider, schema, Labels: null);
    }

    public async Task<DatabaseSchema> GetRawSchemaAsync(string connectionId, CancellationToken ct)
    {
        var (def, provider) = await DefinitionAsync(connectionId, ct);
        return await Cached(_raw, def.Id, () => LoadRawAsync(def, provider), ct);
    }

    public async Task<ConnectionDefinition> GetDefinitionAsync(string connectionId, CancellationToken ct)
        => await _connections.GetAsync(connectionId, ct) ?? throw new NotFoundException($"La conexión '{connectionId}' no existe.");

    private async Task<(ConnectionDefinition def, IDatabaseProvider provider)> DefinitionAsync(string connectionId, CancellationToken ct)
    {
        var def = await _connections.GetAsync(connectionId, ct) ?? throw new NotFoundException($"La conexión '{connectionId}' no existe.");
        return (def, _providers.Get(def.Engine));
    }

    /// <summary>
    /// Cachea la carga por clave dentro de un <see cref="Lazy{T}"/>, para que las peticiones
    /// simultáneas compartan una sola. Si la carga falla se quita de la caché y la siguiente
    /// petición reintenta. <c>WaitAsync(ct)</c> deja de esperar sin cancelar la carga compartida.
    /// </summary>
    static async Task<DatabaseSchema> Cached(ConcurrentDictionary<string, Lazy<Task<DatabaseSchema>>> cache, string key, Func<Task<DatabaseSchema>> load, CancellationToken ct)
    {
        // GetOrAdd may build more than one Lazy under contention, but only the stored one is ever
        // read, so each load runs once.
        var cell = cache.GetOrAdd(key, _ => new Lazy<Task<DatabaseSchema>>(load));
        try
        {
            return await cell.Value.WaitAsync(ct);
        }
        catch when (cell.Value.IsFaulted)
        {
            // The key-and-value overload removes the entry only while it still holds this same
            // cell, so a newer load added meanwhile (a retry, or the copy set by
            // ReloadIfChangedAsync) is kept.
            cache.TryRemove(new KeyValuePair<string, Lazy<Task<DatabaseSchema>>>(key, cell));
            throw;
        }
    }

    /// <summary>
    /// La tabla pedida y el contexto en el que existe. Si el contexto no la tiene pero el catálogo
    /// sí y el plan acota las tablas, es el plan quien rechaza la petición; si no, es un 404.
    /// </summary>
    public async Task<(ConnectionContext Context, TableInfo Table)> GetTableAsync(string connectionId, string schema, string table, CancellationToken ct)
    {
        var ctx = await GetContextAsync(connectionId, ct);
        var found = ctx.Schema.FindTable(schema, table);
        if (found is not null)
        {
            return (ctx, found);
        }

        // Solo cuenta lo que el catálogo tiene y el contexto recortado no: que la tabla no exista
        // de ninguna manera sigue siendo el 404 normal.
        var plan = await _plan.CurrentAsync(ct);
        if (plan?.Tables is not null)
        {
            // The unrestricted context tells apart a table hidden by plan or access from one that
            // does not exist. If EnsureTable returns, the 404 below still applies.
            var hidden = (await GetUnrestrictedContextAsync(connectionId, ct)).Schema.FindTable(schema, table);
            if (hidden is not null)
            {
                plan.EnsureTable(hidden.Schema, hidden.Name);
            }
        }

        throw new NotFoundException($"La tabla '{schema}.{table}' no existe en '{connectionId}'.");
    }

    /// <summary>
    /// Deja solo las tablas que el plan permite, y quita de las que quedan las relaciones hacia
    /// tablas que se fueron.
    /// </summary>
    private static DatabaseSchema RestrictTables(DatabaseSchema schema, PlanAccess plan)
    {
        var tables = schema.Tables.Where(t => plan.AllowsTable(t.Schema, t.Name)).ToList();
        var kept = tables.Select(t => (t.Schema, t.Name)).ToHashSet();

        // Relations pointing at tables the plan removed are dropped. A many-to-many link needs
        // both its bridge and its target kept. Children that are null stay null.
        tables = tables.Select(t => t with
        {
            ReferencedBy = t.ReferencedBy.Where(f => kept.Contains((f.Schema, f.Table))).ToList(),
            Children = t.Children?.Where(f => kept.Contains((f.Schema, f.Table))).ToList(),
            ManyToMany = t.ManyToMany.Where(l => kept.Contains((l.BridgeSchema, l.BridgeTable)) && kept.Contains((l.TargetSchema, l.TargetTable))).ToList(),
        }).ToList();

        return schema with { Tables = tables };
    }

    /// <summary>Vuelve a leer el schema de la conexión, descartando la caché en memoria y la compartida.</summary>
    /// <remarks>
    /// Además publica el aviso de cambio para que las demás instancias descarten su copia; los
    /// ajustes no se tocan.
    /// </remarks>
    public async Task<DatabaseSchema> RefreshAsync(string connectionId, CancellationToken ct)
    {
        // This invalidates first, so the context below reloads from the database instead of
        // returning the cached copy.
        await SchemaChangedAsync(connectionId, ct);
        return (await GetContextAsync(connectionId, ct)).Schema;
    }

    /// <summary>
    /// Invalida el schema y todo lo derivado de él en local.
    /// </summary>
    public void Invalidate(string connectionId)
    {
        _raw.TryRemove(connectionId, out _);
        _applied.TryRemove(connectionId, out _);
        // Routines come from the same database, so they are dropped along with the schema.
        _routines.TryRemove(connectionId, out _);
    }

    /// <summary>
    /// Los procedimientos y funciones de la base, cacheados por conexión como el schema.
    /// </summary>
    public async Task<IReadOnlyList<RoutineInfo>> GetRoutinesAsync(string connectionId, CancellationToken ct)
    {
        var (def, provider) = await DefinitionAsync(connectionId, ct);
        var cell = _routines.GetOrAdd(def.Id, _ => new Lazy<Task<IReadOnlyList<RoutineInfo>>>(async () =>
        {
            // Cancellation is not passed in because this load is shared by every waiter on the
            // cell.
            await using var conn = await OpenAsync(def, provider, CancellationToken.None);
            return await provider.Schema.ReadRoutinesAsync(conn, def.Schemas, CancellationToken.None);
        }));
        try
        {
            return await cell.Value.WaitAsync(ct);
        }
        catch when (cell.Value.IsFaulted)
        {
            // Un fallo no se queda en la caché: la siguiente petición reintenta.
            _routines.TryRemove(new KeyValuePair<string, Lazy<Task<IReadOnlyList<RoutineInfo>>>>(def.Id, cell));
            throw;
        }
    }

    /// <summary>
    /// Invalida solo lo derivado de los ajustes: el schema real no cambió y se sigue usando.
    /// </summary>
    public void InvalidateOverrides(string connectionId)
        => _applied.TryRemove(connectionId, out _);

    /// <summary>
    /// Invalida el schema en local y en la caché compartida, y avisa a las demás instancias.
    /// </summary>
    public async Task SchemaChangedAsync(string connectionId, CancellationToken ct)
    {
        Invalidate(connectionId);
        // The connection may already be deleted. The shared key needs its definition, so only the
        // local caches are cleared then, and the stamp is still published.
        var def = await _connections.GetAsync(connectionId, ct);
        if (def is not null)
        {
            await _shared.RemoveAsync(SchemaCacheKeys.For(def), ct);
        }

        await _stamps.PublishAsync(ChangeStamps.Schema(connectionId), ct);
    }

    /// <summary>
    /// Invalida lo derivado de los ajustes en local y avisa a las demás instancias.
    /// </summary>
    public async Task OverridesChangedAsync(string connectionId, CancellationToken ct)
    {
        InvalidateOverrides(connectionId);
        await _stamps.PublishAsync(ChangeStamps.Overrides(connectionId), ct);
    }

    /// <summary>
    /// Las conexiones cuyo schema crudo esta instancia ya tiene cargado con éxito.
    /// </summary>
    public IReadOnlyList<string> LoadedConnections => _raw
        .Where(kv => kv.Value.IsValueCreated && kv.Value.Value.IsCompletedSuccessfully)
        .Select(kv => kv.Key)
        .ToList();

    /// <summary>
    /// Vuelve a leer el schema de una conexión ya cargada y devuelve las diferencias con la copia
    /// cacheada. Si hay diferencias, reemplaza la copia y descarta lo derivado de los ajustes.
    /// </summary>
    public async Task<IReadOnlyList<SchemaChange>> ReloadIfChangedAsync(string connectionId, CancellationToken ct)
    {
        // IsValueCreated is checked before reading Value so this never starts a first load; only
        // connections that already loaded successfully are compared.
        if (_raw.TryGetValue(connectionId, out var cell) && cell.IsValueCreated && cell.Value.IsCompletedSuccessfully)
        {
            var before = await cell.Value;
            var (def, provider) = await DefinitionAsync(connectionId, ct);
            // This reads the database directly and skips the shared cache, which could still hold
            // the copy being compared against.
            var after = await ReadAsync(def, provider, ct);

            var changes = SchemaDiff.Compare(SchemaSnapshot.From(before), SchemaSnapshot.From(after));
            // With no changes nothing is replaced, written to the shared cache or published.
            if (changes.Count == 0)
            {
                return Array.Empty<SchemaChange>();
            }

            // The cell is replaced with an already-completed result. The applied schema is dropped
            // so it is rebuilt from the new raw schema. Routines are left as they are.
            _raw[connectionId] = new Lazy<Task<DatabaseSchema>>(Task.FromResult(after));
            _applied.TryRemove(connectionId, out _);
            // Actualiza la caché compartida y avisa a las demás instancias.
            await _shared.SetAsync(SchemaCacheKeys.For(def), after, ct);
            await _stamps.PublishAsync(ChangeStamps.Schema(connectionId), ct);
            return changes;
        }

        return Array.Empty<SchemaChange>();
    }

    /// <summary>
    /// Aplica el aviso de otra instancia a lo que ésta tiene en caché. No vuelve a publicar el aviso.
    /// </summary>
    public bool ApplyRemoteChange(string scope)
    {
        // The prefixes are matched ordinally and case-sensitively, and the rest is the connection
        // id: "schema:ventas" invalidates "ventas". Invalidation here is local only, so no stamp
        // is echoed back.
        if (scope.StartsWith("schema:", StringComparison.Ordinal))
        {
            Invalidate(scope["schema:".Length..]);
            return true;
        }

        if (scope.StartsWith("overrides:", StringComparison.Ordinal))
        {
            InvalidateOverrides(scope["overrides:".Length..]);
            return true;
        }

        // An unknown scope changes nothing.
        return false;
    }

    public async Task<ConnectionTestResult> TestAsync(ConnectionDefinition def, CancellationToken ct)
    {
        var provider = _providers.Get(def.Engine);
        await using var conn = await OpenAsync(def, provider, ct);
        var server = await provider.GetServerInfoAsync(conn, ct);
        if (!server.IsSupported)
        {
            // Unlike ReadAsync, an unsupported server here is reported as a result with 0 tables,
            // not an exception.
            return new ConnectionTestResult(0, server);
        }

        var schema = await provider.Schema.ReadAsync(conn, def.Schemas, ct);
        return new ConnectionTestResult(schema.Tables.Count, server);
    }

    private async Task<DatabaseSchema> LoadRawAsync(ConnectionDefinition def, IDatabaseProvider provider)
    {
        // Primero la caché compartida: si otra instancia ya leyó esta base, no se abre otra vez.
        var key = SchemaCacheKeys.For(def);
        // A shared hit returns without opening a connection or checking server support.
        if (await _shared.GetAsync(key, CancellationToken.None) is { } shared)
        {
            return shared;
        }

        var schema = await ReadAsync(def, provider, CancellationToken.None);
        // The shared cache is written only after a successful read, so a failure never gets
        // shared.
        await _shared.SetAsync(key, schema, CancellationToken.None);
        return schema;
    }

    private async Task<DatabaseSchema> ReadAsync(ConnectionDefinition def, IDatabaseProvider provider, CancellationToken ct)
    {
        await using var conn = await OpenAsync(def, provider, ct);
        var server = await provider.GetServerInfoAsync(conn, ct);
        if (!server.IsSupported)
        {
            throw new UnsupportedServerException(UnsupportedMessage(server));
        }

        return await provider.Schema.ReadAsync(conn, def.Schemas, ct);
    }

    /// <summary>El mensaje de versión mínima insatisfecha, el mismo en la prueba y en la lectura.</summary>
    public static string UnsupportedMessage(ServerInfo server)
        => $"{server.Description} no está soportado: la versión mínima es {server.Product} {server.MinimumVersion} " +
           "(ver \"Requisitos de instalación\" en el README).";

    private async Task<System.Data.Common.DbConnection> OpenAsync(ConnectionDefinition def, IDatabaseProvider provider, CancellationToken ct)
    {
        var conn = provider.CreateConnection(ConnectionStringFor(def));
        try
        {
            await conn.OpenAsync(ct);
            // The session is initialized right after opening, before any catalog query runs on it.
            await provider.InitializeSessionAsync(conn, ct);
        }
        catch
        {
            // Nobody else holds the connection, so it is released before the error goes on.
            await conn.DisposeAsync();
            throw;
        }
        return conn;
    }
}
