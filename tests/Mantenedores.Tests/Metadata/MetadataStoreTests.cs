/*
 * Runs one set of round-trip checks against every metadata store implementation: SQLite and
 * PostgreSQL databases shared per test class, and file-based stores built on demand. MetaDb
 * creates a temporary data folder and, for Postgres, a fresh database. Build wires services
 * through MetadataSetup.AddMetadataStore with in-memory configuration, so choosing a provider is
 * only a setting. MetadataFixture migrates each engine once and then calls
 * InitializeMetadataAsync, and the tests resolve stores from its providers. The Check methods take
 * only a store interface, so the same assertions serve SQL and files, while some tests read raw
 * tables through Dapper to see what was really persisted.
 */
using System.Text.RegularExpressions;
using Dapper;
using Mantenedores.Core.Audit;
using Mantenedores.Core.Connections;
using Mantenedores.Core.Dashboards;
using Mantenedores.Core.Embed;
using Mantenedores.Core.Licensing;
using Mantenedores.Core.Overrides;
using Mantenedores.Core.Providers;
using Mantenedores.Core.Schema;
using Mantenedores.Core.Security;
using Mantenedores.Core.Services;
using Mantenedores.Metadata;
using Mantenedores.Tests.Api;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Mantenedores.Tests.Metadata;

/// <summary>
/// Una base de metadatos nueva: SQLite en su carpeta temporal (el <c>mantenedores.db</c> por
/// omisión) o una base nueva en el PostgreSQL de pruebas (MNT_TEST_PG), borrada al final.
/// </summary>
public sealed class MetaDb : IAsyncDisposable
{
    /// <summary>
    /// Set only for the Postgres engine; SQLite and File keep everything under Folder.
    /// </summary>
    private TestDatabase? _pg;
    /// <summary>
    /// Base configuration for every Build call; extra settings are layered on a copy of it.
    /// </summary>
    private readonly Dictionary<string, string?> _settings = new();

    /// <summary>Carpeta de datos (claves, archivos legados, la base SQLite).</summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("mnt-meta-").FullName;

    /// <summary>
    /// Only Postgres gets a Metadata:ConnectionString here; other engines leave it unset.
    /// </summary>
    public static async Task<MetaDb> CreateAsync(string engine)
    {
        var db = new MetaDb();
        db._settings["Metadata:Provider"] = engine;
        if (engine == "Postgres")
        {
            db._pg = await TestDatabase.CreateAsync("Postgres", "");
            db._settings["Metadata:ConnectionString"] = db._pg.ConnectionString;
        }
        return db;
    }

    /// <summary>Los servicios como los arma el programa, con la configuración en memoria.</summary>
    public ServiceProvider Build(params (string Key, string Value)[] extra)
    {
        // Copying keeps the extra settings of one Build from leaking into later Build calls on the
        // same MetaDb.
        var settings = new Dictionary<string, string?>(_settings);
        foreach (var (k, v) in extra) settings[k] = v;
        var services = new ServiceCollection();
        MetadataSetup.AddMetadataStore(services, new ConfigurationBuilder().AddInMemoryCollection(settings).Build(), Folder);
        return services.BuildServiceProvider();
    }

    public async ValueTask DisposeAsync()
    {
        // Pooled SQLite connections keep the database file open, so the pools are cleared before
        // the folder is deleted. A leftover lock surfaces as an IOException, which is ignored.
        SqliteConnection.ClearAllPools();
        if (_pg is not null) await _pg.DisposeAsync();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

/// <summary>Una base por motor para la clase, migrada como al arrancar el programa.</summary>
public sealed class MetadataFixture : IAsyncLifetime
{
    /// <summary>
    /// Keeps each engine's MetaDb with the provider built from it, so DisposeAsync can release
    /// both.
    /// </summary>
    private readonly Dictionary<string, (MetaDb Db, ServiceProvider Services)> _envs = new();

    /// <summary>Lo que aplicó la primera migración de cada motor.</summary>
    public Dictionary<string, IReadOnlyList<string>> FirstRun { get; } = new();

    /// <summary>
    /// Throws KeyNotFoundException for an engine the fixture did not set up, such as File.
    /// </summary>
    public ServiceProvider this[string engine] => _envs[engine].Services;

    /// <summary>
    /// Migrating explicitly before InitializeMetadataAsync records which script ids the first run
    /// applied. The initialization then runs again over an up-to-date database.
    /// </summary>
    public async Task InitializeAsync()
    {
        foreach (var engine in new[] { "Sqlite", "Postgres" })
        {
            var db = await MetaDb.CreateAsync(engine);
            var sp = db.Build();
            _envs[engine] = (db, sp);
            FirstRun[engine] = await new MetadataMigrator(sp.GetRequiredService<MetadataDatabase>()).MigrateAsync();
            await sp.InitializeMetadataAsync(db.Folder);
        }
    }

    /// <summary>
    /// Providers are disposed before their databases, so their connections are released before the
    /// folder or the Postgres database is removed.
    /// </summary>
    public async Task DisposeAsync()
    {
        foreach (var (db, sp) in _envs.Values)
        {
            await sp.DisposeAsync();
            await db.DisposeAsync();
        }
    }
}

public sealed class MetadataStoreTests(MetadataFixture fx) : IClassFixture<MetadataFixture>
{
    /// <summary>
    /// Feeds each theory once per SQL engine; the File engine is covered separately by
    /// Almacenes_en_archivos.
    /// </summary>
    public static TheoryData<string> Engines => new() { "Sqlite", "Postgres" };
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// Resolves from the engine's shared provider, so all tests on one engine see the same
    /// database.
    /// </summary>
    private T Store<T>(string engine) where T : notnull => fx[engine].GetRequiredService<T>();

    /// <summary>
    /// Opens a separate connection from MetadataDatabase to read raw rows without going through the
    /// stores.
    /// </summary>
    private static async Task<List<T>> QueryAsync<T>(IServiceProvider sp, string sql)
    {
        await using var c = await sp.GetRequiredService<MetadataDatabase>().OpenAsync(None);
        return (await c.QueryAsync<T>(sql)).ToList();
    }

    [Theory, MemberData(nameof(Engines))]
    public async Task Migracion_se_aplica_una_vez(string engine)
    {
        // The first migration must have applied every script, including 001_inicial, in the same
        // order as Scripts. mnt_migration must then list exactly those ids when sorted.
        var ids = MetadataMigrator.Scripts(engine).Select(s => s.Id).ToList();
        Assert.Contains("001_inicial", ids);
        Assert.Equal(ids, fx.FirstRun[engine]);
        // El arranque ya corrió una segunda vez; una tercera tampoco aplica nada.
        Assert.Empty(await new MetadataMigrator(Store<MetadataDatabase>(engine)).MigrateAsync());
        Assert.Equal(ids, await QueryAsync<string>(fx[engine], "SELECT id FROM mnt_migration ORDER BY id"));
    }

    /// <summary>
    /// The raw reader joins every stored protected_connection_string, so the check can prove the
    /// plain password is absent.
    /// </summary>
    [Theory, MemberData(nameof(Engines))]
    public Task Conexiones(string engine) => CheckConnectionsAsync(Store<IConnectionStore>(engine),
        async () => string.Join("\n", await QueryAsync<string>(fx[engine], "SELECT protected_connection_string FROM mnt_connection")));

    [Theory, MemberData(nameof(Engines))]
    public Task Ajustes(string engine) => CheckSettingsAsync(Store<IServiceSettings>(engine));

    [Theory, MemberData(nameof(Engines))]
    public Task Auditoria(string engine) => CheckAuditAsync(Store<IAuditStore>(engine));

    [Theory, MemberData(nameof(Engines))]
    public Task Tokens(string engine) => CheckTokensAsync(Store<IAccessTokenStore>(engine));

    [Theory, MemberData(nameof(Engines))]
    public Task Tableros(string engine) => CheckDashboardsAsync(Store<IDashboardStore>(engine));

    [Theory, MemberData(nameof(Engines))]
    public Task Apps_embebidas(string engine) => CheckEmbedAppsAsync(Store<IEmbedAppStore>(engine));

    [Theory, MemberData(nameof(Engines))]
    public Task Propuestas(string engine) => CheckProposalsAsync(Store<IProposalStore>(engine));

    [Theory, MemberData(nameof(Engines))]
    public Task Ajustes_de_tablas(string engine) => CheckOverridesAsync(Store<IOverrideStore>(engine));

    [Theory, MemberData(nameof(Engines))]
    public Task Instantaneas(string engine) => CheckSnapshotsAsync(Store<ISchemaSnapshotStore>(engine));

    [Theory, MemberData(nameof(Engines))]
    public Task Perfiles_y_usuarios(string engine) => CheckSecurityAsync(Store<ISecurityStore>(engine));

    /// <summary>
    /// BumpAsync increments a counter per key, starting at 1 for an unseen key. ListAsync returns
    /// the latest value of each key, so schema:ventas reaches 2 after two bumps while seguridad
    /// stays at 1.
    /// </summary>
    [Theory, MemberData(nameof(Engines))]
    public async Task Estampas_de_cambio(string engine)
    {
        var stamps = Store<IChangeStampStore>(engine);
        Assert.Equal(1L, await stamps.BumpAsync("schema:ventas", None));
        Assert.Equal(2L, await stamps.BumpAsync("schema:ventas", None));
        Assert.Equal(1L, await stamps.BumpAsync("seguridad", None));
        var all = await stamps.ListAsync(None);
        Assert.Equal(2, all.Count);
        Assert.Equal((2L, 1L), (all["schema:ventas"], all["seguridad"]));
    }

    /// <summary>
    /// This test builds its own MetaDb because the fixture covers only the SQL engines. With the
    /// File provider there is no MetadataDatabase and no IChangeStampStore, and the same checks run
    /// on the file stores. Connections are read raw from connections.json in Folder.
    /// </summary>
    [Fact]
    public async Task Almacenes_en_archivos()
    {
        await using var db = await MetaDb.CreateAsync("File");
        await using var sp = db.Build();
        await sp.InitializeMetadataAsync(db.Folder);
        Assert.Null(sp.GetService<MetadataDatabase>());
        Assert.Null(sp.GetService<IChangeStampStore>());

        await CheckConnectionsAsync(sp.GetRequiredService<IConnectionStore>(),
            () => File.ReadAllTextAsync(Path.Combine(db.Folder, "connections.json")));
        await CheckSettingsAsync(sp.GetRequiredService<IServiceSettings>());
        await CheckAuditAsync(sp.GetRequiredService<IAuditStore>());
        await CheckTokensAsync(sp.GetRequiredService<IAccessTokenStore>());
        await CheckDashboardsAsync(sp.GetRequiredService<IDashboardStore>());
        await CheckEmbedAppsAsync(sp.GetRequiredService<IEmbedAppStore>());
        await CheckProposalsAsync(sp.GetRequiredService<IProposalStore>());
        await CheckOverridesAsync(sp.GetRequiredService<IOverrideStore>());
        await CheckSnapshotsAsync(sp.GetRequiredService<ISchemaSnapshotStore>());
        await CheckSecurityAsync(sp.GetRequiredService<ISecurityStore>());
    }

    /// <summary>
    /// The engine is Sqlite, but the first Build overrides the provider to File to play the old
    /// install. The SQLite start on the same folder then imports connections.json and renames it to
    /// connections.json.importado. The connection string must come back intact, which relies on the
    /// protection keys the file-based install left in that folder.
    /// </summary>
    [Fact]
    public async Task Importa_el_connections_json_de_una_instalacion_en_archivos()
    {
        await using var db = await MetaDb.CreateAsync("Sqlite");
        // La instalación antigua guardó su conexión con FileConnectionStore y sus claves en {data}/keys.
        await using (var files = db.Build(("Metadata:Provider", "File")))
            await files.GetRequiredService<IConnectionStore>().SaveAsync(new ConnectionDefinition
            {
                Id = "legado", Name = "Legado", Engine = DatabaseEngine.MySql,
                ConnectionString = "Server=x;Password=Secreto-9", Schemas = ["ventas"], AllowSamples = true,
            }, None);

        await using var sp = db.Build();
        await sp.InitializeMetadataAsync(db.Folder);
        var got = Assert.Single(await sp.GetRequiredService<IConnectionStore>().ListAsync(None));
        Assert.Equal(("legado", "Legado", DatabaseEngine.MySql, "Server=x;Password=Secreto-9", true),
            (got.Id, got.Name, got.Engine, got.ConnectionString, got.AllowSamples));
        Assert.Equal(["ventas"], got.Schemas);
        Assert.False(File.Exists(Path.Combine(db.Folder, "connections.json")));
        Assert.True(File.Exists(Path.Combine(db.Folder, "connections.json.importado")));

        // Un segundo arranque no vuelve a importar.
        await sp.InitializeMetadataAsync(db.Folder);
        // Still a single connection, because the renamed file is not read again.
        Assert.Single(await sp.GetRequiredService<IConnectionStore>().ListAsync(None));
    }

    /// <summary>
    /// With DataProtection:KeyStore set to Database, protection keys are stored as XML in
    /// mnt_dataprotection_key instead of a keys folder. Provider a creates the key while encrypting
    /// a connection and is disposed before b is built. b stands for another node and must decrypt
    /// the connection from the shared table, and no keys folder may appear.
    /// </summary>
    [Theory, MemberData(nameof(Engines))]
    public async Task Claves_en_la_base_sirven_a_otro_nodo(string engine)
    {
        await using var db = await MetaDb.CreateAsync(engine);
        var keyStore = ("DataProtection:KeyStore", "Database");
        await using (var a = db.Build(keyStore))
        {
            await a.InitializeMetadataAsync(db.Folder);
            await a.GetRequiredService<IConnectionStore>().SaveAsync(new ConnectionDefinition
            {
                Id = "ventas", Name = "Ventas", Engine = DatabaseEngine.Postgres, ConnectionString = "Host=x;Password=Secreto-7",
            }, None);
            Assert.Contains("<key", Assert.Single(await QueryAsync<string>(a, "SELECT xml FROM mnt_dataprotection_key")));
        }

        await using var b = db.Build(keyStore);
        var got = await b.GetRequiredService<IConnectionStore>().GetAsync("ventas", None);
        Assert.Equal("Host=x;Password=Secreto-7", got!.ConnectionString);
        Assert.False(Directory.Exists(Path.Combine(db.Folder, "keys")));
    }

    /// <summary>SQL Server no corre aquí: su script se lee y debe crear las mismas tablas y columnas.</summary>
    [Fact]
    public void Script_de_SqlServer_crea_las_tablas_de_los_demas()
    {
        // Reduces each script to a sorted list of name(columns) entries. It matches each CREATE
        // TABLE up to a line that starts with ");" and takes the first word of each line as a
        // column. PRIMARY KEY lines are dropped, so types and constraints may differ per engine
        // but names may not. For example, the lines value, name and updated_at become
        // mnt_setting(name,updated_at,value).
        static List<string> Tables(string folder) =>
        [
            .. MetadataMigrator.Scripts(folder)
                .SelectMany(s => Regex.Matches(s.Sql, @"CREATE TABLE (\w+) \((.*?)\n\);", RegexOptions.Singleline))
                .Select(m => m.Groups[1].Value + "(" + string.Join(",", m.Groups[2].Value.Split('\n')
                    .Select(l => l.Trim().Split(' ')[0]).Where(c => c.Length > 0 && c != "PRIMARY").Order()) + ")")
                .Order(),
        ];
        var sqlite = Tables("Sqlite");
        // Thirteen tables across all SQLite scripts; a new table has to appear in every engine's
        // scripts or the comparisons fail.
        Assert.Equal(13, sqlite.Count);
        Assert.Contains("mnt_setting(name,updated_at,value)", sqlite);
        Assert.Equal(sqlite, Tables("SqlServer"));
        Assert.Equal(sqlite, Tables("Postgres"));
        // The engines must share the same script ids so migration records line up.
        Assert.Equal(MetadataMigrator.Scripts("Sqlite").Select(s => s.Id), MetadataMigrator.Scripts("SqlServer").Select(s => s.Id));
        // SQL Server scripts may not hold a GO line: GO is a batch separator of SQL Server tools,
        // not T-SQL, and would fail when sent as a command.
        Assert.DoesNotContain(MetadataMigrator.Scripts("SqlServer"), s => Regex.IsMatch(s.Sql, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase));
    }

    // ---- Ida y vuelta de cada almacén, la misma para SQL y archivos ----

    private static async Task CheckConnectionsAsync(IConnectionStore store, Func<Task<string>> stored)
    {
        // The password piece is searched for below in the raw stored text.
        const string cs = "Host=db;Username=app;Password=Secreto-123";
        await store.SaveAsync(new ConnectionDefinition
        {
            Id = "ventas", Name = "Ventas", Engine = DatabaseEngine.Postgres, ConnectionString = cs,
            Schemas = ["public", "web"], AllowSamples = true,
        }, None);
        // Se guarda cifrada, nunca en claro.
        var raw = await stored();
        Assert.NotEmpty(raw);
        Assert.DoesNotContain("Secreto-123", raw);

        // Ids match ignoring case, so VENTAS finds ventas. Saving again with the same id replaces
        // the entry instead of adding one, and the id keeps its stored form.
        var got = await store.GetAsync("VENTAS", None);
        Assert.Equal(("Ventas", DatabaseEngine.Postgres, cs, true), (got!.Name, got.Engine, got.ConnectionString, got.AllowSamples));
        Assert.Equal(["public", "web"], got.Schemas);

        await store.SaveAsync(got with { Name = "Ventas 2", AllowSamples = false }, None);
        var one = Assert.Single(await store.ListAsync(None));
        Assert.Equal(("ventas", "Ventas 2", false, cs), (one.Id, one.Name, one.AllowSamples, one.ConnectionString));

        // DeleteAsync reports whether anything was removed, so the second delete returns false.
        Assert.True(await store.DeleteAsync("ventas", None));
        Assert.Null(await store.GetAsync("ventas", None));
        Assert.False(await store.DeleteAsync("ventas", None));
    }

    private static async Task CheckSettingsAsync(IServiceSettings settings)
    {
        // Setting names ignore case, so the second SetAsync overwrites the first and the
        // upper-case read finds it.
        await settings.SetAsync("Licencia.Clave", "uno", None);
        await settings.SetAsync("licencia.clave", "dos", None);
        Assert.Equal("dos", await settings.GetAsync("LICENCIA.CLAVE", None));
        Assert.Null(await settings.GetAsync("otra", None));
        // null borra el ajuste.
        await settings.SetAsync("licencia.clave", null, None);
        Assert.Null(await settings.GetAsync("licencia.clave", None));
    }

    private static async Task CheckAuditAsync(IAuditStore audit)
    {
        // Entries are dated 10, 1 and 0 days before one shared now: the clientes create, the
        // clientes update and the pedidos delete. Ordering, ranges and purging can be traced
        // against those days.
        var now = DateTimeOffset.UtcNow;
        AuditEntry Entry(int daysAgo, string table, AuditOperation op) => new()
        {
            At = now.AddDays(-daysAgo), User = "ana", Connection = "ventas", Schema = "public", Table = table,
            Operation = op, RowKey = "7", OldValues = op == AuditOperation.Create ? null : "{\"id\":7}", NewValues = "{\"id\":7}",
        };
        await audit.WriteAsync([Entry(10, "clientes", AuditOperation.Create), Entry(1, "clientes", AuditOperation.Update)], None);
        await audit.WriteAsync([Entry(0, "pedidos", AuditOperation.Delete)], None);

        // Lo más nuevo primero, de a dos.
        var first = await audit.QueryAsync(new AuditQuery { Connection = "ventas", PageSize = 2 }, None);
        Assert.Equal(3, first.Total);
        Assert.Equal(["pedidos", "clientes"], first.Entries.Select(e => e.Table));
        var second = await audit.QueryAsync(new AuditQuery { Connection = "ventas", PageSize = 2, Page = 2 }, None);
        var oldest = Assert.Single(second.Entries);
        Assert.Equal((AuditOperation.Create, "ana", "7", null, "{\"id\":7}"),
            (oldest.Operation, oldest.User, oldest.RowKey, oldest.OldValues, oldest.NewValues));
        // The stored time must round-trip within a millisecond; the message shows the value read
        // when it does not.
        Assert.True(Math.Abs((oldest.At - now.AddDays(-10)).TotalMilliseconds) < 1, $"{oldest.At:O}");
        Assert.True(first.Entries[0].Id > oldest.Id);

        // The range from two days ago to now keeps only the update from one day ago. The two
        // tables, clientes and pedidos, are counted once each.
        var ranged = await audit.QueryAsync(new AuditQuery { Table = "clientes", From = now.AddDays(-2), To = now }, None);
        Assert.Equal(AuditOperation.Update, Assert.Single(ranged.Entries).Operation);
        Assert.Equal(2, (await audit.TablesAsync(None)).Count);

        // Purging before five days ago removes only the create from ten days ago, which leaves two
        // entries.
        Assert.Equal(1, await audit.PurgeAsync(now.AddDays(-5), None));
        Assert.Equal(2, (await audit.QueryAsync(new AuditQuery(), None)).Total);
    }

    private static async Task CheckTokensAsync(IAccessTokenStore tokens)
    {
        // Only an eight-character prefix and the hash are saved; lookups pass HashOf of the
        // presented secret.
        var secret = AccessToken.NewSecret();
        var now = DateTimeOffset.UtcNow;
        await tokens.SaveAsync(new AccessToken
        {
            Id = "tk1", Name = "CI", Owner = "ana", Roles = ["admin"], Prefix = secret[..8],
            Hash = AccessToken.HashOf(secret), CreatedAt = now, ExpiresAt = now.AddDays(30),
        }, None);

        var found = await tokens.FindByHashAsync(AccessToken.HashOf(secret), None);
        Assert.Equal(("tk1", "CI", "admin", now.AddDays(30)), (found!.Id, found.Name, Assert.Single(found.Roles), found.ExpiresAt));
        Assert.Null(await tokens.FindByHashAsync(AccessToken.HashOf("otro"), None));

        // TouchAsync stores the last use time, and ListAsync returns only the tokens of the given
        // owner.
        await tokens.TouchAsync("tk1", now.AddMinutes(5), None);
        Assert.Equal(now.AddMinutes(5), Assert.Single(await tokens.ListAsync("ana", None)).LastUsedAt);
        Assert.Empty(await tokens.ListAsync("luis", None));

        // Deletion needs the matching owner: luis cannot delete the token of ana.
        Assert.False(await tokens.DeleteAsync("tk1", "luis", None));
        Assert.True(await tokens.DeleteAsync("tk1", "ana", None));
        Assert.Null(await tokens.FindByHashAsync(AccessToken.HashOf(secret), None));
    }

    private static async Task CheckDashboardsAsync(IDashboardStore dashboards)
    {
        var now = DateTimeOffset.UtcNow;
        var dash = new Dashboard
        {
            Id = "db1", Name = "Ventas", Owner = "ana", CreatedAt = now, UpdatedAt = now, Shares = [new("vendedores", true)],
            Widgets = [new DashboardWidget { Id = "w1", Title = "Total", Connection = "ventas", Schema = "public", Table = "pedidos" }],
        };
        await dashboards.SaveAsync(dash, None);
        // A second save with the same id replaces the dashboard. Shares and widgets come back with
        // it, with Name and UpdatedAt taken from the latest save.
        await dashboards.SaveAsync(dash with { Name = "Ventas del mes", UpdatedAt = now.AddMinutes(1) }, None);

        var got = await dashboards.GetAsync("db1", None);
        Assert.Equal(("Ventas del mes", "vendedores", "pedidos", now.AddMinutes(1)),
            (got!.Name, Assert.Single(got.Shares).Profile, Assert.Single(got.Widgets).Table, got.UpdatedAt));
        Assert.Equal("db1", Assert.Single(await dashboards.ListAsync(None)).Id);
        Assert.True(await dashboards.DeleteAsync("db1", None));
        Assert.Null(await dashboards.GetAsync("db1", None));
        Assert.False(await dashboards.DeleteAsync("db1", None));
    }

    private static async Task CheckEmbedAppsAsync(IEmbedAppStore apps)
    {
        var app = new EmbedApp
        {
            Id = "app1", Name = "Portal", ProfileId = "portal", ProtectedSecret = "cifrado", Origins = ["https://portal.example"],
            FilterColumns = new Dictionary<string, string> { ["cliente_id"] = "sub" }, CreatedAt = DateTimeOffset.UtcNow,
        };
        await apps.SaveAsync(app, None);
        // Saving the same id again stores Enabled as false, and the origins and filter column map
        // must survive storage.
        await apps.SaveAsync(app with { Enabled = false }, None);

        var got = Assert.Single(await apps.ListAsync(None));
        Assert.Equal(("Portal", false, "sub", "https://portal.example"),
            (got.Name, got.Enabled, got.FilterColumns["cliente_id"], Assert.Single(got.Origins)));
        Assert.True(await apps.DeleteAsync("app1", None));
        Assert.Empty(await apps.ListAsync(None));
    }

    private static async Task CheckProposalsAsync(IProposalStore proposals)
    {
        var now = DateTimeOffset.UtcNow;
        OverrideProposal Proposal(string id, int minutes, string status) => new()
        {
            Id = id, Connection = "ventas", Schema = "public", Table = "clientes", CreatedBy = "ana",
            Value = new TableOverride { Label = "Clientes " + id }, CreatedAt = now.AddMinutes(minutes), Status = status,
        };
        await proposals.SaveAsync(Proposal("p1", 0, ProposalStatus.Pending), None);
        await proposals.SaveAsync(Proposal("p2", 1, ProposalStatus.Pending), None);
        // p2 is saved twice, first pending and then accepted. The pending filter therefore finds
        // only p1, while the unfiltered list returns both, oldest first.
        await proposals.SaveAsync(Proposal("p2", 1, ProposalStatus.Accepted) with { ResolvedBy = "admin", ResolvedAt = now }, None);

        Assert.Equal("p1", Assert.Single(await proposals.ListAsync("ventas", ProposalStatus.Pending, None)).Id);
        Assert.Equal(["p1", "p2"], (await proposals.ListAsync("ventas", null, None)).Select(p => p.Id));
        var p2 = await proposals.GetAsync("p2", None);
        Assert.Equal((ProposalStatus.Accepted, "admin", now, "Clientes p2"), (p2!.Status, p2.ResolvedBy, p2.ResolvedAt, p2.Value.Label));

        // DeleteAllAsync clears every proposal of the connection, so GetAsync by id also finds
        // nothing.
        await proposals.DeleteAllAsync("ventas", None);
        Assert.Empty(await proposals.ListAsync("ventas", null, None));
        Assert.Null(await proposals.GetAsync("p1", None));
    }

    private static async Task CheckOverridesAsync(IOverrideStore overrides)
    {
        // Connection names ignore case. The third save replaces the whole override for clientes,
        // so the Hidden from the first save comes back null.
        await overrides.SaveAsync("Ventas", "public", "clientes", new TableOverride { Label = "Clientes", Hidden = true }, "ana", None);
        await overrides.SaveAsync("ventas", "public", "pedidos", new TableOverride { Label = "Pedidos" }, null, None);
        await overrides.SaveAsync("ventas", "public", "clientes", new TableOverride { Label = "Clientes!" }, "ana", None);

        // Overrides are keyed by schema and table name within a connection.
        var all = await overrides.ListAsync("VENTAS", None);
        Assert.Equal(2, all.Count);
        Assert.Equal(("Clientes!", null), (all[("public", "clientes")].Label, all[("public", "clientes")].Hidden));

        Assert.True(await overrides.DeleteAsync("ventas", "public", "pedidos", None));
        Assert.False(await overrides.DeleteAsync("ventas", "public", "pedidos", None));
        await overrides.DeleteAllAsync("ventas", None);
        Assert.Empty(await overrides.ListAsync("ventas", None));
    }

    private static async Task CheckSnapshotsAsync(ISchemaSnapshotStore snapshots)
    {
        // One table with id as its single column and key. The second save under Ventas replaces
        // the first snapshot because the connection name ignores case.
        var table = new SnapshotTable("public", "clientes", TableKind.Table, [new SnapshotColumn("id", "integer", false)], ["id"], []);
        await snapshots.SaveAsync("ventas", new SchemaSnapshot([table]), "ana", None);
        await snapshots.SaveAsync("Ventas", new SchemaSnapshot([table, table with { Name = "pedidos" }]), "luis", None);

        var got = await snapshots.GetAsync("ventas", None);
        Assert.Equal(("luis", 2, "id"), (got!.TakenBy, got.Snapshot.Tables.Count, Assert.Single(got.Snapshot.Tables[0].PrimaryKey)));
        // TakenAt is set by the store at save time, not passed in by the caller.
        Assert.InRange(DateTimeOffset.UtcNow - got.TakenAt, TimeSpan.Zero, TimeSpan.FromMinutes(1));

        await snapshots.DeleteAsync("ventas", None);
        Assert.Null(await snapshots.GetAsync("ventas", None));
    }

    private static async Task CheckSecurityAsync(ISecurityStore security)
    {
        // The profile is listed with id ventas although it was saved as Ventas. A second save of
        // that profile replaces it instead of adding one.
        await security.SaveProfileAsync(new SecurityProfile
        {
            Id = "Ventas", Name = "Ventas", Roles = ["vendedor"],
            Connections = new Dictionary<string, ConnectionRule> { ["ventas"] = new() { Operations = ["read"] } },
        }, "admin", None);
        var profile = Assert.Single(await security.ListProfilesAsync(None));
        Assert.Equal(("ventas", "vendedor", "read"), (profile.Id, Assert.Single(profile.Roles), Assert.Single(profile.Connections["ventas"].Operations)));
        await security.SaveProfileAsync(profile with { Name = "Ventas 2" }, "admin", None);
        Assert.Equal("Ventas 2", Assert.Single(await security.ListProfilesAsync(None)).Name);

        // Usernames are stored in lower case and looked up trimmed and ignoring case. The second
        // save therefore replaces the first, and " ANA " finds it.
        await security.SaveUserAsync(new LocalUser { Username = "Ana", DisplayName = "Ana", PasswordHash = "h1" }, None);
        await security.SaveUserAsync(new LocalUser { Username = "ana", DisplayName = "Ana P.", PasswordHash = "h2", Active = false }, None);
        var user = await security.GetUserAsync(" ANA ", None);
        Assert.Equal(("ana", "Ana P.", "h2", false), (user!.Username, user.DisplayName, user.PasswordHash, user.Active));
        Assert.Equal("ana", Assert.Single(await security.ListUsersAsync(None)).Username);

        Assert.True(await security.DeleteUserAsync("ana", None));
        Assert.Null(await security.GetUserAsync("ana", None));
        // Profile deletion also ignores case, so the later delete of ventas finds nothing.
        Assert.True(await security.DeleteProfileAsync("VENTAS", None));
        Assert.False(await security.DeleteProfileAsync("ventas", None));
        Assert.Empty(await security.ListProfilesAsync(None));
    }
}
