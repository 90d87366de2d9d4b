/*
 * End-to-end tests drive the API over HTTP against real Postgres and MySql databases that are
 * seeded with the same four tables. Each test builds an Env, which creates a seeded database,
 * starts the app, logs in and registers that database as the connection "demo". Every call goes
 * through Json, which checks the status and parses the body in one step. Assertions rely on the
 * ids that the seed's insertion order produces. The last test builds SqlException instances by
 * reflection, so SqlServer error classification is checked without a server.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Mantenedores.Core.Errors;
using Mantenedores.Core.Overrides;
using Mantenedores.Core.Schema;
using Microsoft.Extensions.DependencyInjection;

namespace Mantenedores.Tests.Api;

/// <summary>Conexiones, esquema y edición de filas contra PostgreSQL y MariaDB, por las rutas HTTP.</summary>
public sealed class DataTests
{
    /// <summary>categoria (se referencia a sí misma), producto (FK, check, único, archivo), etiqueta y su puente.</summary>
    private static string Seed(string engine)
    {
        // Any engine name other than "Postgres" gets the MySQL-style DDL, blob type and hex
        // literal.
        var pg = engine == "Postgres";
        var id = pg ? "serial PRIMARY KEY" : "int AUTO_INCREMENT PRIMARY KEY";
        // Insertion order fixes the ids the tests assert on: Frutas=1, Verduras=2, Cítricos=3
        // (child of 1); Naranja=1 (category 3, the only photo), Manzana=2, Lechuga=3; Oferta=1,
        // Nuevo=2; product 1 tagged 1. rebajar computes precio*(100-p_pct)/100, so Manzana at 20
        // with 50 becomes 10.
        return $"""
            CREATE TABLE categoria (id {id}, nombre varchar(50) NOT NULL UNIQUE, padre_id int, FOREIGN KEY (padre_id) REFERENCES categoria(id));
            CREATE TABLE producto (id {id}, nombre varchar(80) NOT NULL, precio numeric(10,2) NOT NULL, categoria_id int, foto {(pg ? "bytea" : "blob")},
              CONSTRAINT precio_positivo CHECK (precio >= 0), FOREIGN KEY (categoria_id) REFERENCES categoria(id));
            CREATE TABLE etiqueta (id {id}, nombre varchar(30) NOT NULL);
            CREATE TABLE producto_etiqueta (producto_id int NOT NULL, etiqueta_id int NOT NULL, PRIMARY KEY (producto_id, etiqueta_id),
              FOREIGN KEY (producto_id) REFERENCES producto(id), FOREIGN KEY (etiqueta_id) REFERENCES etiqueta(id));
            INSERT INTO categoria (nombre) VALUES ('Frutas'), ('Verduras');
            INSERT INTO categoria (nombre, padre_id) VALUES ('Cítricos', 1);
            INSERT INTO producto (nombre, precio, categoria_id, foto) VALUES
              ('Naranja', 10, 3, {(pg ? "decode('89504e470d0a1a0a00', 'hex')" : "X'89504E470D0A1A0A00'")}), ('Manzana', 20, 1, NULL), ('Lechuga', 5, 2, NULL);
            INSERT INTO etiqueta (nombre) VALUES ('Oferta'), ('Nuevo');
            INSERT INTO producto_etiqueta VALUES (1, 1);
            {(pg
                ? "CREATE PROCEDURE rebajar(p_id int, p_pct int) LANGUAGE sql AS $$ UPDATE producto SET precio = precio * (100 - p_pct) / 100 WHERE id = p_id $$;"
                : "CREATE PROCEDURE rebajar(IN p_id int, IN p_pct int) UPDATE producto SET precio = precio * (100 - p_pct) / 100 WHERE id = p_id;")}
            """;
    }

    /// <summary>Una instalación nueva con la conexión <c>demo</c> hacia una base sembrada.</summary>
    private sealed class Env : IAsyncDisposable
    {
        public required TestDatabase Db { get; init; }
        public required ApiApp App { get; init; }
        public required HttpClient Client { get; init; }
        /// <summary>
        /// Builds a data route for connection "demo" in the test database's schema; rest is
        /// appended as is, so callers pass either "?query" or "/row?id=...".
        /// </summary>
        public string Data(string table, string rest = "") => $"/api/data/demo/{Db.Schema}/{table}{rest}";

        /// <summary>
        /// The database is created and seeded first, because registering the connection needs it to
        /// exist; settings reach ApiApp, and allowSamples is passed on to the connection.
        /// </summary>
        public static async Task<Env> StartAsync(string engine, bool allowSamples = false, Dictionary<string, string?>? settings = null)
        {
            var db = await TestDatabase.CreateAsync(engine, Seed(engine));
            var app = new ApiApp(settings);
            var client = await app.LoginAsync();
            // Registers the seeded database under the id "demo", which every route in these tests
            // uses.
            await ApiApp.AddConnectionAsync(client, db, "demo", allowSamples);
            return new Env { Db = db, App = app, Client = client };
        }

        public async ValueTask DisposeAsync()
        {
            // The app is disposed before the test database, so nothing in the app still holds it
            // when the database is disposed.
            await App.DisposeAsync();
            await Db.DisposeAsync();
        }
    }

    /// <summary>
    /// The body is read as text first, so a failed status assertion shows both the code and the
    /// body; an empty body, as with 204, returns a default JsonElement instead of failing to parse.
    /// </summary>
    private static async Task<JsonElement> Json(HttpResponseMessage res, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var text = await res.Content.ReadAsStringAsync();
        Assert.True(res.StatusCode == expected, $"{(int)res.StatusCode}: {text}");
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement;
    }

    /// <summary>
    /// Projects one string column of each row, keeping JSON nulls as null, so row order can be
    /// compared directly.
    /// </summary>
    private static List<string?> Names(JsonElement rows, string column = "nombre") =>
        rows.EnumerateArray().Select(r => r.GetProperty(column).GetString()).ToList();

    [Theory]
    [InlineData("Postgres")]
    [InlineData("MySql")]
    public async Task Connections_are_saved_tested_listed_and_deleted_with_what_hangs_on_them(string engine)
    {
        await using var env = await Env.StartAsync(engine);
        var c = env.Client;
        var engines = await Json(await c.GetAsync("/api/engines"));
        // The names are sorted before comparing, so the order the server lists engines in does not
        // matter.
        Assert.Equal(["MySql", "Postgres", "SqlServer"], engines.EnumerateArray().Select(e => e.GetProperty("name").GetString()).Order());

        var list = await Json(await c.GetAsync("/api/connections"));
        var one = Assert.Single(list.EnumerateArray());
        Assert.Equal("demo", one.GetProperty("id").GetString());
        var got = await Json(await c.GetAsync("/api/connections/demo"));
        Assert.Equal(env.Db.Name, got.GetProperty("database").GetString());
        Assert.Equal(env.Db.Schema, got.GetProperty("schemas")[0].GetString());
        // The connection detail must not expose the connection string, and the list's raw text
        // must not contain a password key.
        Assert.False(got.TryGetProperty("connectionString", out _));
        Assert.DoesNotContain("Password", await c.GetStringAsync("/api/connections"));

        // Probar sin cadena usa la guardada; una cadena mala responde Ok=false, no un error.
        var test = await Json(await c.PostAsJsonAsync("/api/connections/test", new { id = "demo", name = "demo", engine, schemas = new[] { env.Db.Schema } }));
        // Four matches the four tables created by Seed.
        Assert.True(test.GetProperty("ok").GetBoolean());
        Assert.Equal(4, test.GetProperty("tables").GetInt32());
        // Only the password differs from the working string, so ok=false with an error text shows
        // a failed login is reported in the body, not as an HTTP error.
        var bad = await Json(await c.PostAsJsonAsync("/api/connections/test", new { id = "otra", name = "otra", engine,
            connectionString = env.Db.ConnectionString.Replace("Password=mnt", "Password=mala") }));
        Assert.False(bad.GetProperty("ok").GetBoolean());
        Assert.False(string.IsNullOrEmpty(bad.GetProperty("error").GetString()));

        // Plan Gratis: una sola conexión; guardar sobre la misma sí se puede.
        var second = await c.PutAsJsonAsync("/api/connections/otra", new { id = "otra", name = "otra", engine, connectionString = env.Db.ConnectionString });
        // A second, different connection id is refused with 403 while "demo" exists.
        Assert.Equal(HttpStatusCode.Forbidden, second.StatusCode);
        await ApiApp.AddConnectionAsync(c, env.Db);

        // Lo que cuelga de la conexión: un ajuste, la foto del esquema y una propuesta.
        await Json(await c.PutAsJsonAsync($"/api/meta/demo/overrides/{env.Db.Schema}/producto", new { label = "Productos" }));
        await Json(await c.GetAsync("/api/meta/demo/diff"));
        await Json(await c.PostAsJsonAsync("/api/meta/demo/proposals", new { schema = env.Db.Schema, table = "etiqueta", value = new { label = "Tags" } }));
        // Deleting must succeed even with an override, a snapshot and a proposal attached; a
        // second delete then answers 404, not 204.
        Assert.Equal(HttpStatusCode.NoContent, (await c.DeleteAsync("/api/connections/demo")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync("/api/connections/demo")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await c.DeleteAsync("/api/connections/demo")).StatusCode);

        // The stores are queried straight from the DI container, which shows the dependents were
        // removed, not only hidden from the HTTP routes.
        var services = env.App.Services;
        Assert.Empty(await services.GetRequiredService<IOverrideStore>().ListAsync("demo", default));
        Assert.Null(await services.GetRequiredService<ISchemaSnapshotStore>().GetAsync("demo", default));
        Assert.Empty(await services.GetRequiredService<IProposalStore>().ListAsync("demo", "pending", default));
    }

    [Theory]
    [InlineData("Postgres")]
    [InlineData("MySql")]
    public async Task Meta_reads_tables_columns_keys_links_and_routines(string engine)
    {
        await using var env = await Env.StartAsync(engine);
        var c = env.Client;
        var tables = await Json(await c.GetAsync("/api/meta/demo/tables"));
        // Sorted before comparing, so discovery order does not matter.
        Assert.Equal(["categoria", "etiqueta", "producto", "producto_etiqueta"],
            tables.GetProperty("tables").EnumerateArray().Select(t => t.GetProperty("name").GetString()).Order());

        var producto = await Json(await c.GetAsync($"/api/meta/demo/tables/{env.Db.Schema}/producto"));
        // Maps each column to the app's portable type name; ToDictionary would throw if a column
        // name repeated.
        var types = producto.GetProperty("columns").EnumerateArray().ToDictionary(
            col => col.GetProperty("name").GetString()!, col => col.GetProperty("type").GetString());
        Assert.Equal(new Dictionary<string, string?> { ["id"] = "Integer", ["nombre"] = "String", ["precio"] = "Decimal",
            ["categoria_id"] = "Integer", ["foto"] = "Binary" }, types);
        Assert.Equal("id", producto.GetProperty("primaryKey")[0].GetString());
        // The display column is nombre, the column FK labels are taken from.
        Assert.Equal("nombre", producto.GetProperty("displayColumn").GetString());
        var fk = Assert.Single(producto.GetProperty("foreignKeys").EnumerateArray());
        Assert.Equal("categoria", fk.GetProperty("refTable").GetString());
        // producto_etiqueta holds only two foreign keys forming its primary key, and it shows up
        // on producto as a many-to-many link to etiqueta.
        var link = Assert.Single(producto.GetProperty("manyToMany").EnumerateArray());
        Assert.Equal(("producto_etiqueta", "etiqueta"), (link.GetProperty("bridgeTable").GetString(), link.GetProperty("targetTable").GetString()));
        Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync($"/api/meta/demo/tables/{env.Db.Schema}/nada")).StatusCode);

        var routine = Assert.Single((await Json(await c.GetAsync("/api/meta/demo/routines"))).EnumerateArray());
        Assert.Equal($"{env.Db.Schema}.rebajar", routine.GetProperty("fullName").GetString());
        // Parameter names come in declaration order.
        Assert.Equal(["p_id", "p_pct"], routine.GetProperty("parameters").EnumerateArray().Select(p => p.GetProperty("name").GetString()));

        // refresh vuelve a leer: una columna creada fuera del programa aparece.
        await env.Db.ExecuteAsync("ALTER TABLE etiqueta ADD color varchar(10)");
        var refreshed = await Json(await c.PostAsync("/api/meta/demo/refresh", null));
        // etiqueta had two columns (id, nombre); after the outside ALTER the refresh reports
        // three.
        Assert.Equal(3, refreshed.GetProperty("tables").EnumerateArray().Single(t => t.GetProperty("name").GetString() == "etiqueta").GetProperty("columns").GetInt32());
    }

    [Theory]
    [InlineData("Postgres")]
    [InlineData("MySql")]
    public async Task List_pages_sorts_filters_searches_and_labels_foreign_keys(string engine)
    {
        await using var env = await Env.StartAsync(engine);
        async Task<JsonElement> List(string query) => await Json(await env.Client.GetAsync(env.Data("producto", "?" + query)));

        // Sorting by nombre descending, then id, gives Naranja, Manzana, Lechuga; pageSize=2 keeps
        // the first two, while total still counts all 3 rows.
        var page = await List("sort=-nombre,id&pageSize=2");
        Assert.Equal(["Naranja", "Manzana"], Names(page.GetProperty("rows")));
        Assert.Equal(3, page.GetProperty("total").GetInt64());
        Assert.Equal(["Lechuga"], Names((await List("sort=-nombre,id&pageSize=2&page=2")).GetProperty("rows")));
        // Texto en columnas varchar: por contenido y sin mayúsculas, en el filtro y en la búsqueda.
        Assert.Equal(["Naranja"], Names((await List("f.nombre=RANJ")).GetProperty("rows")));
        Assert.Equal(["Lechuga"], Names((await List("q=lech")).GetProperty("rows")));
        // e. is an exact match: categoria_id=1 only hits Manzana, and e.nombre=anzan hits nothing
        // because no name equals it.
        Assert.Equal(["Manzana"], Names((await List("e.categoria_id=1")).GetProperty("rows")));
        Assert.Empty((await List("e.nombre=anzan")).GetProperty("rows").EnumerateArray());
        // f. sobre una clave foránea filtra por la etiqueta de la fila referenciada.
        Assert.Equal(["Naranja"], Names((await List("f.categoria_id=CÍTR")).GetProperty("rows")));
        // after=1 starts past the row with id 1, so a page of one returns Manzana (id 2); total
        // still counts the whole table.
        var after = await List("after=1&pageSize=1");
        Assert.Equal(["Manzana"], Names(after.GetProperty("rows")));
        Assert.Equal(3, after.GetProperty("total").GetInt64());
        // La última página tras el cursor también cuenta las filas de antes.
        Assert.Equal(3, (await List("after=1&pageSize=25")).GetProperty("total").GetInt64());
        // Naranja (id 1) points at category 3, so its label column carries Cítricos.
        var first = (await List("sort=id")).GetProperty("rows")[0];
        Assert.Equal("Cítricos", first.GetProperty("categoria_id__label").GetString());
        // An unknown sort column is rejected with 422 rather than ignored.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await env.Client.GetAsync(env.Data("producto", "?sort=nada"))).StatusCode);
    }

    [Theory]
    [InlineData("Postgres")]
    [InlineData("MySql")]
    public async Task Rows_are_created_read_updated_and_deleted_under_their_version(string engine)
    {
        await using var env = await Env.StartAsync(engine);
        var c = env.Client;
        // Three rows were seeded, so the new one gets id 4; category 1 makes its label Frutas.
        var created = await Json(await c.PostAsJsonAsync(env.Data("producto"), new { nombre = "Pera", precio = 7.5, categoria_id = 1 }));
        Assert.Equal(4, created.GetProperty("id").GetInt32());
        Assert.Equal("Frutas", created.GetProperty("categoria_id__label").GetString());
        // La coma no es separador de miles: "1,5" se rechaza en vez de guardarse como 15.
        var comma = await Json(await c.PostAsJsonAsync(env.Data("producto"), new { nombre = "Kiwi", precio = "1,5" }), HttpStatusCode.UnprocessableEntity);
        // Validation errors are keyed by column name, here precio.
        Assert.True(comma.GetProperty("errors").TryGetProperty("precio", out _));
        var row = await Json(await c.GetAsync(env.Data("producto", "/row?id=4")));
        // __version is the token later sent back in If-Match.
        var version = row.GetProperty("__version").GetString();

        // Targets row 4; the version goes in as a quoted entity tag, and a null version sends no
        // If-Match header at all.
        HttpRequestMessage Send(HttpMethod method, string? ifMatch, object? body = null)
        {
            var req = new HttpRequestMessage(method, env.Data("producto", "/row?id=4"));
            if (body is not null) req.Content = JsonContent.Create(body);
            if (ifMatch is not null) req.Headers.TryAddWithoutValidation("If-Match", $"\"{ifMatch}\"");
            return req;
        }
        // Only precio is sent; the response shows nombre kept, so PUT changes just the given
        // columns.
        var updated = await Json(await c.SendAsync(Send(HttpMethod.Put, version, new { precio = 8 })));
        Assert.Equal(8m, updated.GetProperty("precio").GetDecimal());
        Assert.Equal("Pera", updated.GetProperty("nombre").GetString());
        // La versión vieja ya no vale: 409 con la fila actual, y nada cambia.
        var stale = await Json(await c.SendAsync(Send(HttpMethod.Put, version, new { precio = 9 })), HttpStatusCode.Conflict);
        Assert.Equal(8m, stale.GetProperty("current").GetProperty("precio").GetDecimal());
        // A delete with the stale version is refused the same way as the update was.
        await Json(await c.SendAsync(Send(HttpMethod.Delete, version)), HttpStatusCode.Conflict);
        // The update's response carries the new version, and that one lets the delete through with
        // 204.
        await Json(await c.SendAsync(Send(HttpMethod.Delete, updated.GetProperty("__version").GetString())), HttpStatusCode.NoContent);
        // Row 4 no longer exists, so a delete without If-Match answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await c.SendAsync(Send(HttpMethod.Delete, null))).StatusCode);
    }

    [Theory]
    [InlineData("Postgres")]
    [InlineData("MySql")]
    public async Task Constraint_errors_answer_with_their_own_status_and_message(string engine)
    {
        await using var env = await Env.StartAsync(engine);
        var c = env.Client;
        // nombre is UNIQUE and "Frutas" is seeded, so the insert hits a duplicate, reported under
        // that column.
        var dup = await Json(await c.PostAsJsonAsync(env.Data("categoria"), new { nombre = "Frutas" }), HttpStatusCode.Conflict);
        Assert.Equal("ya existe un registro con este valor", dup.GetProperty("errors").GetProperty("nombre").GetString());
        // No category has id 99, so the foreign key fails and is reported under categoria_id with
        // the referenced table.
        var fk = await Json(await c.PostAsJsonAsync(env.Data("producto"), new { nombre = "X", precio = 1, categoria_id = 99 }), HttpStatusCode.Conflict);
        Assert.Equal("no existe en categoria", fk.GetProperty("errors").GetProperty("categoria_id").GetString());
        // A CHECK failure has no single column, so the constraint name is given in detail.
        var check = await Json(await c.PostAsJsonAsync(env.Data("producto"), new { nombre = "X", precio = -1 }), HttpStatusCode.Conflict);
        Assert.Contains("precio_positivo", check.GetProperty("detail").GetString());
        // Naranja still points at category 3, so deleting it fails and detail names the
        // referencing table.
        var used = await Json(await c.DeleteAsync(env.Data("categoria", "/row?id=3")), HttpStatusCode.Conflict);
        Assert.Contains("producto", used.GetProperty("detail").GetString());
        // NOT NULL: el programa lo pide antes; si la base lo rechaza igual, responde 409 con la columna.
        await env.Db.ExecuteAsync("ALTER TABLE etiqueta ADD color varchar(10)");
        // The refresh runs while color is still nullable, so the app does not require it and the
        // insert reaches the database, which then rejects the missing value.
        await c.PostAsync("/api/meta/demo/refresh", null);
        await env.Db.ExecuteAsync("UPDATE etiqueta SET color = 'x'; " + (engine == "Postgres"
            ? "ALTER TABLE etiqueta ALTER COLUMN color SET NOT NULL" : "ALTER TABLE etiqueta MODIFY color varchar(10) NOT NULL"));
        var missing = await Json(await c.PostAsJsonAsync(env.Data("etiqueta"), new { nombre = "Rojo" }), HttpStatusCode.Conflict);
        Assert.Equal("es obligatorio", missing.GetProperty("errors").GetProperty("color").GetString());
    }

    [Theory]
    [InlineData("Postgres")]
    [InlineData("MySql")]
    public async Task Lookup_tree_links_files_and_samples(string engine)
    {
        await using var env = await Env.StartAsync(engine, allowSamples: true);
        var c = env.Client;
        // "CITR" finds "Cítricos", so lookup search ignores both case and the accent.
        var found = await Json(await c.GetAsync(env.Data("categoria", "/lookup?q=CITR")));
        Assert.Equal((3, "Cítricos"), (found[0].GetProperty("value").GetInt32(), found[0].GetProperty("label").GetString()));
        Assert.Single(found.EnumerateArray());
        // An empty e.padre_id value matches rows with no parent: Frutas and Verduras.
        Assert.Equal(2, (await Json(await c.GetAsync(env.Data("categoria", "/lookup?e.padre_id=")))).GetArrayLength());

        var roots = await Json(await c.GetAsync(env.Data("categoria", "/tree")));
        Assert.Equal(["Frutas", "Verduras"], roots.EnumerateArray().Select(n => n.GetProperty("label").GetString()));
        // Frutas has a child because Cítricos has padre_id 1.
        Assert.True(roots[0].GetProperty("hasChildren").GetBoolean());
        Assert.Equal("Cítricos", (await Json(await c.GetAsync(env.Data("categoria", "/tree?parent=1"))))[0].GetProperty("label").GetString());
        // producto has no foreign key to itself, so it has no tree view and answers 405.
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await c.GetAsync(env.Data("producto", "/tree"))).StatusCode);

        // Links of product 1 through the bridge; the seed tags it only with Oferta.
        var links = env.Data("producto", "/row/links/producto_etiqueta?id=1");
        Assert.Equal(["Oferta"], (await Json(await c.GetAsync(links))).EnumerateArray().Select(l => l.GetProperty("label").GetString()));
        // The PUT body is the full set of tag ids, so [2] replaces Oferta with Nuevo rather than
        // adding to it.
        await Json(await c.PutAsJsonAsync(links, new[] { 2 }));
        Assert.Equal(["Nuevo"], (await Json(await c.GetAsync(links))).EnumerateArray().Select(l => l.GetProperty("label").GetString()));

        // The test expects image/png for the bytes seeded in Naranja's foto and all 9 of them
        // back.
        var file = await c.GetAsync(env.Data("producto", "/row/file/foto?id=1"));
        Assert.Equal(HttpStatusCode.OK, file.StatusCode);
        Assert.Equal("image/png", file.Content.Headers.ContentType?.MediaType);
        Assert.Equal(9, (await file.Content.ReadAsByteArrayAsync()).Length);
        // Manzana's foto is NULL, which answers 404 rather than an empty file.
        Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync(env.Data("producto", "/row/file/foto?id=2"))).StatusCode);

        var sample = await Json(await c.GetAsync(env.Data("producto", "/sample")));
        Assert.Equal(3, sample.GetProperty("rows").GetArrayLength());
        // Saving "demo" again with allowSamples false switches sampling off for the same
        // connection.
        await ApiApp.AddConnectionAsync(c, env.Db, "demo", allowSamples: false);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await c.GetAsync(env.Data("producto", "/sample"))).StatusCode);
    }

    [Theory]
    [InlineData("Postgres")]
    [InlineData("MySql")]
    public async Task Row_actions_need_pro_and_run_the_routine_once_the_trial_starts(string engine)
    {
        await using var env = await Env.StartAsync(engine);
        var c = env.Client;
        // p_id is filled from the row's id column; p_pct is marked ask, so it comes from the
        // request body.
        await Json(await c.PutAsJsonAsync($"/api/meta/demo/overrides/{env.Db.Schema}/producto", new
        {
            actions = new[] { new { name = "rebajar", routine = $"{env.Db.Schema}.rebajar",
                parameters = new Dictionary<string, object> { ["p_id"] = new { column = "id" }, ["p_pct"] = new { ask = true } } } },
        }));
        var action = env.Data("producto", "/row/actions/rebajar?id=2");
        // Without a plan that allows actions, the call is refused with 403 and a reason in detail.
        var free = await Json(await c.PostAsJsonAsync(action, new { p_pct = 50 }), HttpStatusCode.Forbidden);
        Assert.False(string.IsNullOrEmpty(free.GetProperty("detail").GetString()));

        await Json(await c.PostAsync("/api/license/trial", null));
        await Json(await c.PostAsJsonAsync(action, new { p_pct = 50 }));
        // Manzana (id 2) was 20; 20*(100-50)/100 = 10.
        Assert.Equal(10m, (await Json(await c.GetAsync(env.Data("producto", "/row?id=2")))).GetProperty("precio").GetDecimal());
        // An action name not defined in the override answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await c.PostAsJsonAsync(env.Data("producto", "/row/actions/otra?id=2"), new { })).StatusCode);

        // Un parámetro que sale de una columna de fecha llega a la rutina como fecha.
        await env.Db.ExecuteAsync("ALTER TABLE producto ADD alta date; UPDATE producto SET alta = '2026-01-02'; " + (engine == "Postgres"
            ? "CREATE PROCEDURE fechar(p_id int, p_alta date) LANGUAGE sql AS $$ UPDATE producto SET nombre = p_alta::text WHERE id = p_id $$;"
            : "CREATE PROCEDURE fechar(IN p_id int, IN p_alta date) UPDATE producto SET nombre = CAST(p_alta AS CHAR) WHERE id = p_id;"));
        // Refresh so the app sees the new alta column and the fechar routine before the override
        // names them.
        await Json(await c.PostAsync("/api/meta/demo/refresh", null));
        // This PUT replaces the override, so afterwards only fechar is defined.
        await Json(await c.PutAsJsonAsync($"/api/meta/demo/overrides/{env.Db.Schema}/producto", new
        {
            actions = new[] { new { name = "fechar", routine = $"{env.Db.Schema}.fechar",
                parameters = new Dictionary<string, object> { ["p_id"] = new { column = "id" }, ["p_alta"] = new { column = "alta" } } } },
        }));
        // Both parameters come from columns, so the body has nothing to ask for.
        await Json(await c.PostAsJsonAsync(env.Data("producto", "/row/actions/fechar?id=2"), new { }));
        Assert.Equal("2026-01-02", (await Json(await c.GetAsync(env.Data("producto", "/row?id=2")))).GetProperty("nombre").GetString());
    }

    [Theory]
    [InlineData("Postgres")]
    [InlineData("MySql")]
    public async Task Schema_refresh_service_picks_up_a_column_added_outside(string engine)
    {
        // A one-second interval lets the background refresh run within the polling window below.
        await using var env = await Env.StartAsync(engine, settings: new() { ["Schema:RefreshIntervalSeconds"] = "1" });
        var c = env.Client;
        // Reading the tables first makes the app load the schema before the outside change.
        await Json(await c.GetAsync("/api/meta/demo/tables"));
        await env.Db.ExecuteAsync("ALTER TABLE etiqueta ADD color varchar(10)");
        // Polls up to 40 times, 250 ms apart, about ten seconds, and returns as soon as color
        // shows up.
        for (var i = 0; i < 40; i++)
        {
            var info = await Json(await c.GetAsync($"/api/meta/demo/tables/{env.Db.Schema}/etiqueta"));
            if (info.GetProperty("columns").EnumerateArray().Any(col => col.GetProperty("name").GetString() == "color")) return;
            await Task.Delay(250);
        }
        Assert.Fail("la columna nueva no apareció");
    }

    [Fact]
    public async Task Lookup_reaches_a_referenced_table_that_the_profile_hides()
    {
        await using var env = await Env.StartAsync("Postgres");
        var c = env.Client;
        await Json(await c.PostAsync("/api/license/trial", null));
        // The profile gives its one user no connection-wide operations and only view and update on
        // public.producto.
        await Json(await c.PutAsJsonAsync("/api/security/profiles/ventas", new
        {
            name = "Ventas", users = new[] { "ana" },
            connections = new { demo = new { operations = Array.Empty<string>(), tables = new Dictionary<string, object>
                { ["public.producto"] = new { operations = new[] { "view", "update" } } } } },
        }));
        await Json(await c.PutAsJsonAsync("/api/security/users/ana", new { password = "Clave-de-ana-1" }));
        // The user's password is set first so this login can succeed.
        var ana = await env.App.LoginAsync("ana", "Clave-de-ana-1");

        // categoria no es suya, pero el selector de la clave foránea de producto la necesita.
        Assert.Equal(HttpStatusCode.NotFound, (await ana.GetAsync(env.Data("categoria"))).StatusCode);
        // The lookup is still served for categoria, because producto's foreign key refers to it.
        var found = await Json(await ana.GetAsync(env.Data("categoria", "/lookup?q=verd")));
        Assert.Equal("Verduras", Assert.Single(found.EnumerateArray()).GetProperty("label").GetString());
        // The FK label on a producto row is filled in from categoria as well.
        Assert.Equal("Cítricos", (await Json(await ana.GetAsync(env.Data("producto", "/row?id=1")))).GetProperty("categoria_id__label").GetString());
    }

    /// <summary>Una SqlException como la que arma el driver: sus constructores son internos.</summary>
    private static Microsoft.Data.SqlClient.SqlException SqlError(int number, string message)
    {
        // Flags match members of any visibility, instance or static, since the types needed here
        // are not built through public constructors.
        const System.Reflection.BindingFlags Any = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public
            | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static;
        // Takes the constructor with the most parameters, so every field below can be set by name.
        var ctor = typeof(Microsoft.Data.SqlClient.SqlError).GetConstructors(Any).OrderByDescending(x => x.GetParameters().Length).First();
        // Known parameter names get the test's number and message plus fixed values; any other
        // gets its default value, or zero for value types and null otherwise.
        var error = ctor.Invoke(ctor.GetParameters().Select(p => p.Name switch
        {
            "infoNumber" => number, "errorMessage" => message, "errorClass" => (byte)16, "errorState" => (byte)1,
            "server" or "procedure" => "", "lineNumber" => 1,
            _ => p.HasDefaultValue ? p.DefaultValue : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null,
        }).ToArray());
        // Builds an empty error collection through its parameterless constructor and adds the one
        // error.
        var errors = typeof(Microsoft.Data.SqlClient.SqlErrorCollection).GetConstructor(Any, Type.EmptyTypes)!.Invoke(null);
        errors.GetType().GetMethod("Add", Any)!.Invoke(errors, [error]);
        // Single throws unless exactly one static CreateException takes an error collection and a
        // string.
        var create = typeof(Microsoft.Data.SqlClient.SqlException).GetMethods(Any)
            .Single(m => m.Name == "CreateException" && m.GetParameters().Select(p => p.ParameterType).SequenceEqual([errors.GetType(), typeof(string)]));
        return (Microsoft.Data.SqlClient.SqlException)create.Invoke(null, [errors, "16.0"])!;
    }

    /// <summary>
    /// Each case gives an error number and message, the expected kind, and the constraint or column
    /// to be read from the message: 2627 gives Unique with PK_producto, 515 gives NotNull with
    /// nombre, and 1205 falls through to Unknown.
    /// </summary>
    [Theory]
    [InlineData(2627, "Violation of PRIMARY KEY constraint 'PK_producto'. Cannot insert duplicate key in object 'dbo.producto'. The duplicate key value is (1).", DbErrorKind.Unique, "PK_producto", null)]
    [InlineData(2601, "Cannot insert duplicate key row in object 'dbo.categoria' with unique index 'UX_categoria_nombre'. The duplicate key value is (Frutas).", DbErrorKind.Unique, "UX_categoria_nombre", null)]
    [InlineData(547, "The INSERT statement conflicted with the FOREIGN KEY constraint \"FK_producto_categoria\". The conflict occurred in database \"demo\", table \"dbo.categoria\", column 'id'.", DbErrorKind.ForeignKeyOrCheck, "FK_producto_categoria", null)]
    [InlineData(515, "Cannot insert the value NULL into column 'nombre', table 'demo.dbo.producto'; column does not allow nulls. INSERT fails.", DbErrorKind.NotNull, null, "nombre")]
    [InlineData(229, "The INSERT permission was denied on the object 'producto', database 'demo', schema 'dbo'.", DbErrorKind.PermissionDenied, null, null)]
    [InlineData(230, "The UPDATE permission was denied on the column 'precio' of the object 'producto', database 'demo', schema 'dbo'.", DbErrorKind.PermissionDenied, null, null)]
    [InlineData(207, "Invalid column name 'color'.", DbErrorKind.SchemaMismatch, null, null)]
    [InlineData(208, "Invalid object name 'dbo.producto'.", DbErrorKind.SchemaMismatch, null, null)]
    [InlineData(1205, "Transaction was deadlocked on lock resources with another process.", DbErrorKind.Unknown, null, null)]
    public void SqlServer_errors_are_classified_by_their_number(int number, string message, DbErrorKind kind, string? constraint, string? column)
    {
        // The provider is built directly and classifies the exception by itself, without any
        // connection.
        var info = new Mantenedores.Providers.SqlServer.SqlServerProvider().ClassifyError(SqlError(number, message));
        Assert.Equal((kind, constraint, column), (info.Kind, info.Constraint, info.Column));
    }
}
