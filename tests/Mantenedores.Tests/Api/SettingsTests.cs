/*
 * Exercises the per-table settings API end to end against a real Postgres or MySql database. It
 * covers saving, listing, previewing and deleting overrides, then checks that they reshape both
 * the table metadata and the data routes. Each test seeds a TestDatabase, starts an ApiApp, logs
 * in and registers the database as a connection before calling any route, and disposes both
 * through await using. Further tests cover generated suggestions, proposals that are only marked
 * when resolved, copying overrides between two connections behind the Pro trial, the schema diff
 * and its acceptance, and a second instance sharing the first one's data directory.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using static Mantenedores.Tests.Api.ApiApp;

namespace Mantenedores.Tests.Api;

/// <summary>Ajustes por tabla, sugerencias, solicitudes, copia entre conexiones, diff y avisos entre instancias.</summary>
public sealed class SettingsTests
{
    /// <summary>
    /// Every column in clientes serves a rule the tests touch. The NOT NULL nombre takes the
    /// display column and options, and email takes a pattern and a length. nota is hidden,
    /// creado_por and created_at are suggested as technical columns, and edad is an INT on which a
    /// text pattern is expected to be refused.
    /// </summary>
    const string Seed = """
        CREATE TABLE clientes (id INT PRIMARY KEY, nombre VARCHAR(50) NOT NULL, email VARCHAR(100),
          nota TEXT, creado_por VARCHAR(30), created_at TIMESTAMP NULL, edad INT);
        """;

    /// <summary>
    /// Asserts a 422 answer and returns the body's "errors" object. Its keys are dotted paths such
    /// as "columns.email.pattern" that name the offending part of the setting, so callers test for
    /// the presence of a key.
    /// </summary>
    static async Task<JsonElement> Errors(HttpResponseMessage res)
    {
        Assert.Equal(HttpStatusCode.UnprocessableEntity, res.StatusCode);
        return (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("errors");
    }

    /// <summary>
    /// Picks a column by name from a table's "columns" array. First throws when no column matches,
    /// which fails the test instead of returning a default.
    /// </summary>
    static JsonElement Column(JsonElement table, string name) =>
        table.GetProperty("columns").EnumerateArray().First(c => c.GetProperty("name").GetString() == name);

    /// <summary>
    /// Runs once per engine. Routes are built from db.Schema rather than a literal schema name, so
    /// the same assertions hold for both databases.
    /// </summary>
    [Theory]
    [InlineData("Postgres")]
    [InlineData("MySql")]
    public async Task A_saved_setting_shapes_the_table_and_the_data_routes(string engine)
    {
        await using var db = await TestDatabase.CreateAsync(engine, Seed);
        await using var app = new ApiApp();
        var client = await app.LoginAsync();
        await ApiApp.AddConnectionAsync(client, db);
        // The same URL (connection, schema, table) serves PUT, GET and DELETE of the one stored
        // setting for that table.
        var url = $"/api/meta/demo/overrides/{db.Schema}/clientes";

        // The PUT answers with the stored setting, so the label can be checked straight from its
        // response.
        var put = await JsonOf(await client.PutAsJsonAsync(url, new
        {
            label = "Clientes", displayColumn = "nombre",
            columns = new Dictionary<string, object>
            {
                ["nota"] = new { hidden = true },
                ["creado_por"] = new { readOnly = true },
                ["email"] = new { pattern = "[^@]+@[^@]+", maxLength = 60 },
                ["nombre"] = new { options = new[] { "Ana", "Luis" } },
            },
        }));
        Assert.Equal("Clientes", put.GetProperty("label").GetString());

        // The listing holds one entry per table that has a saved setting, so exactly one entry is
        // expected here.
        var list = await JsonOf(await client.GetAsync("/api/meta/demo/overrides"));
        Assert.Equal("clientes", Assert.Single(list.EnumerateArray()).GetProperty("table").GetString());
        var stored = await JsonOf(await client.GetAsync(url));
        Assert.True(stored.GetProperty("columns").GetProperty("nota").GetProperty("hidden").GetBoolean());

        // The table metadata merges the setting into the database's own columns, and the setting's
        // readOnly flag surfaces on the column as isReadOnly.
        var table = await JsonOf(await client.GetAsync($"/api/meta/demo/tables/{db.Schema}/clientes"));
        Assert.Equal("nombre", table.GetProperty("displayColumn").GetString());
        Assert.Equal(60, Column(table, "email").GetProperty("maxLength").GetInt32());
        Assert.Equal("[^@]+@[^@]+", Column(table, "email").GetProperty("pattern").GetString());
        Assert.True(Column(table, "creado_por").GetProperty("isReadOnly").GetBoolean());
        Assert.Equal(2, Column(table, "nombre").GetProperty("options").GetArrayLength());

        // Una oculta no sale en la lista; una de solo lectura no se escribe.
        var data = $"/api/data/demo/{db.Schema}/clientes";
        // The insert deliberately sends values for the hidden nota and the read-only creado_por.
        // The read then shows nota missing from the row and creado_por null, which proves the
        // value was dropped on write.
        await JsonOf(await client.PostAsJsonAsync(data, new { id = 1, nombre = "Ana", nota = "x", creado_por = "intruso" }));
        var row = Assert.Single((await JsonOf(await client.GetAsync(data))).GetProperty("rows").EnumerateArray());
        Assert.False(row.TryGetProperty("nota", out _));
        Assert.Equal(JsonValueKind.Null, row.GetProperty("creado_por").ValueKind);

        // The first DELETE removes the setting and gives 204, while the second finds nothing and
        // gives 404. Afterwards the list is empty and creado_por is writable again, so the
        // metadata falls back to the database alone.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync(url)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync(url)).StatusCode);
        Assert.Empty((await JsonOf(await client.GetAsync("/api/meta/demo/overrides"))).EnumerateArray());
        table = await JsonOf(await client.GetAsync($"/api/meta/demo/tables/{db.Schema}/clientes"));
        Assert.False(Column(table, "creado_por").GetProperty("isReadOnly").GetBoolean());
    }

    [Fact]
    public async Task An_invalid_setting_is_refused_with_its_errors_and_the_preview_lists_them_without_saving()
    {
        await using var db = await TestDatabase.CreateAsync("Postgres", Seed);
        await using var app = new ApiApp();
        var client = await app.LoginAsync();
        await ApiApp.AddConnectionAsync(client, db);
        var url = $"/api/meta/demo/overrides/public/clientes";
        // Each member of this body breaks one rule: a display column that is not in the table, a
        // pattern on an INT, a regex that does not parse, hiding a NOT NULL column, an unknown
        // column, an email entry holding a separator, and an action whose routine does not exist.
        var bad = new
        {
            displayColumn = "nada",
            columns = new Dictionary<string, object>
            {
                ["edad"] = new { pattern = "\\d+" },
                ["email"] = new { pattern = "(" },
                ["nombre"] = new { hidden = true },
                ["fantasma"] = new { label = "x" },
            },
            notify = new { emails = new[] { "a; b" } },
            actions = new[] { new { name = "recalcular", routine = "public.no_existe" } },
        };
        // A single PUT must report every error key at once rather than stopping at the first, and
        // the empty list afterwards shows that nothing was saved.
        var errors = await Errors(await client.PutAsJsonAsync(url, bad));
        foreach (var key in new[] { "displayColumn", "columns.edad.pattern", "columns.email.pattern",
                     "columns.nombre.hidden", "columns.fantasma", "notify.emails" })
            Assert.True(errors.TryGetProperty(key, out _), key);
        Assert.Empty((await JsonOf(await client.GetAsync("/api/meta/demo/overrides"))).EnumerateArray());

        // Las acciones se validan contra las rutinas de la base, también en la vista previa.
        var preview = await JsonOf(await client.PostAsJsonAsync(url + "/preview", bad));
        // The preview returns its errors in its body, keyed like the PUT's. actions.0 names the
        // action by its index in the array.
        Assert.True(preview.GetProperty("errors").TryGetProperty("actions.0", out _));
        Assert.True(preview.GetProperty("errors").TryGetProperty("columns.edad.pattern", out _));
        // A PUT carrying only the action still fails, so the routine lookup runs on save as well,
        // not only in the preview.
        var actionOnly = await Errors(await client.PutAsJsonAsync(url, new { actions = bad.actions }));
        Assert.True(actionOnly.TryGetProperty("actions.0", out _));

        // A valid preview has an empty errors object and returns the table as it would look with
        // the setting applied. The list still stays empty, so a preview never writes.
        preview = await JsonOf(await client.PostAsJsonAsync(url + "/preview", new { label = "Vista", columns = new { nota = new { hidden = true } } }));
        Assert.Empty(preview.GetProperty("errors").EnumerateObject());
        Assert.Equal("Vista", preview.GetProperty("table").GetProperty("label").GetString());
        Assert.True(Column(preview.GetProperty("table"), "nota").GetProperty("hidden").GetBoolean());
        Assert.Empty((await JsonOf(await client.GetAsync("/api/meta/demo/overrides"))).EnumerateArray());
        // For a table with no saved setting, the GET of its override answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/meta/demo/overrides/public/nada")).StatusCode);
    }

    [Theory]
    [InlineData("Postgres")]
    [InlineData("MySql")]
    public async Task Suggestions_pass_validation_and_can_be_saved(string engine)
    {
        await using var db = await TestDatabase.CreateAsync(engine, Seed);
        await using var app = new ApiApp();
        var client = await app.LoginAsync();
        await ApiApp.AddConnectionAsync(client, db);

        // Each suggestion carries an id in the form kind:column and a "patch", which is a body the
        // override PUT accepts as is.
        var suggestions = await JsonOf(await client.GetAsync($"/api/meta/demo/suggestions/{db.Schema}/clientes"));
        var ids = suggestions.EnumerateArray().Select(s => s.GetProperty("id").GetString()).ToList();
        Assert.Contains("email:email", ids);
        Assert.Contains("technical:creado_por", ids);
        Assert.Contains("technical:created_at", ids);
        // Every patch is PUT onto the same table one after another, so each one must pass
        // validation on its own and alongside the previous ones.
        foreach (var s in suggestions.EnumerateArray())
            await JsonOf(await client.PutAsync($"/api/meta/demo/overrides/{db.Schema}/clientes",
                JsonContent.Create(s.GetProperty("patch"))));

        // Lo ya elegido no se vuelve a sugerir.
        suggestions = await JsonOf(await client.GetAsync($"/api/meta/demo/suggestions/{db.Schema}/clientes"));
        // Once created_at has been handled by a saved patch, its suggestion is no longer offered.
        Assert.DoesNotContain(suggestions.EnumerateArray(), s => s.GetProperty("id").GetString() == "technical:created_at");
    }

    [Fact]
    public async Task A_proposal_is_validated_listed_and_marked_when_accepted_or_discarded()
    {
        await using var db = await TestDatabase.CreateAsync("Postgres", Seed);
        await using var app = new ApiApp();
        var client = await app.LoginAsync();
        await ApiApp.AddConnectionAsync(client, db);

        // A proposal's value is validated like a PUT and refused with the same error keys.
        var errors = await Errors(await client.PostAsJsonAsync("/api/meta/demo/proposals",
            new { schema = "public", table = "clientes", value = new { displayColumn = "nada" } }));
        Assert.True(errors.TryGetProperty("displayColumn", out _));

        var ids = new List<string>();
        // Schema and table are sent in mixed case and the reason is padded with spaces. The
        // listing shows the table in lower case and the reason trimmed, and both proposals are
        // kept for the same table.
        foreach (var label in new[] { "Uno", "Dos" })
            ids.Add((await JsonOf(await client.PostAsJsonAsync("/api/meta/demo/proposals", new
            {
                schema = "PUBLIC", table = "Clientes", value = new { label }, reason = "  por claridad ",
            }))).GetProperty("id").GetString()!);
        var pending = await JsonOf(await client.GetAsync("/api/meta/demo/proposals"));
        Assert.Equal(2, pending.GetArrayLength());
        Assert.Equal("clientes", pending[0].GetProperty("table").GetString());
        Assert.Equal("por claridad", pending[0].GetProperty("reason").GetString());

        // Accept and discard both answer 204. An unknown verb such as "aprobar" gives 422, and an
        // unknown id gives 404.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync($"/api/meta/demo/proposals/{ids[0]}/accept", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync($"/api/meta/demo/proposals/{ids[1]}/discard", null)).StatusCode);
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await client.PostAsync($"/api/meta/demo/proposals/{ids[1]}/aprobar", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("/api/meta/demo/proposals/nada/accept", null)).StatusCode);
        // The default listing shows only pending proposals, and both are resolved by now.
        // ?status=accepted returns the accepted one with resolvedBy set to the logged-in user.
        Assert.Empty((await JsonOf(await client.GetAsync("/api/meta/demo/proposals"))).EnumerateArray());
        var accepted = Assert.Single((await JsonOf(await client.GetAsync("/api/meta/demo/proposals?status=accepted"))).EnumerateArray());
        Assert.Equal("admin", accepted.GetProperty("resolvedBy").GetString());
        // Aceptar sólo marca: la anulación la escribe el PUT habitual.
        Assert.Empty((await JsonOf(await client.GetAsync("/api/meta/demo/overrides"))).EnumerateArray());
    }

    [Theory]
    [InlineData("Postgres")]
    [InlineData("MySql")]
    public async Task Copy_needs_pro_and_then_copies_and_counts_what_it_wrote(string engine)
    {
        // On Postgres the source also gets a schema "otro" holding a second clientes table, which
        // is used only in the last part of the test.
        var pg = engine == "Postgres";
        await using var source = await TestDatabase.CreateAsync(engine, Seed + "CREATE TABLE solo_origen (id INT PRIMARY KEY);"
            + (pg ? "CREATE SCHEMA otro; CREATE TABLE otro.clientes (id INT PRIMARY KEY);" : ""));
        // The target gets a procedure marcar so that its clientes setting can hold an action that
        // passes the routine check.
        await using var target = await TestDatabase.CreateAsync(engine, Seed + "CREATE TABLE solo_destino (id INT PRIMARY KEY);" + (pg
            ? "CREATE PROCEDURE marcar(p_id int) LANGUAGE sql AS $$ UPDATE clientes SET edad = 1 WHERE id = p_id $$;"
            : "CREATE PROCEDURE marcar(IN p_id int) UPDATE clientes SET edad = 1 WHERE id = p_id;"));
        await using var app = new ApiApp();
        var client = await app.LoginAsync();
        // Only the target is registered at first. Before the trial, both copying from origen and
        // registering a second connection are answered 403.
        await ApiApp.AddConnectionAsync(client, target, "destino");
        var request = new
        {
            from = "origen", apply = true, schemaMap = new Dictionary<string, string> { [source.Schema] = target.Schema },
        };
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsJsonAsync("/api/meta/destino/overrides/copy", request)).StatusCode);
        var second = await client.PutAsJsonAsync("/api/connections/origen", new
        {
            id = "origen", name = "origen", engine = engine, connectionString = source.ConnectionString, schemas = new[] { source.Schema },
        });
        Assert.Equal(HttpStatusCode.Forbidden, second.StatusCode);

        // After StartTrialAsync, registering the source as "origen" succeeds.
        await StartTrialAsync(client);
        await ApiApp.AddConnectionAsync(client, source, "origen");
        async Task Put(string conn, string schema, string table, object body) =>
            await JsonOf(await client.PutAsJsonAsync($"/api/meta/{conn}/overrides/{schema}/{table}", body));
        // The source has settings on clientes and solo_origen. The target has its own clientes
        // setting, with hidden nota and the marcar action, plus solo_destino, which only it has.
        await Put("origen", source.Schema, "clientes", new { label = "Clientes", columns = new { email = new { pattern = ".+@.+" } } });
        await Put("origen", source.Schema, "solo_origen", new { label = "Solo" });
        await Put("destino", target.Schema, "clientes", new
        {
            columns = new { nota = new { hidden = true } },
            actions = new[] { new { name = "marcar", routine = $"{target.Schema}.marcar", parameters = new Dictionary<string, object> { ["p_id"] = new { column = "id" } } } },
        });
        await Put("destino", target.Schema, "solo_destino", new { label = "Sobra" });

        // Sin aplicar: el informe cuenta, nada se escribe.
        var dry = await JsonOf(await client.PostAsJsonAsync("/api/meta/destino/overrides/copy", request with { apply = false }));
        Assert.False(dry.GetProperty("applied").GetBoolean());
        Assert.Equal(1, dry.GetProperty("copied").GetInt32());
        var statuses = dry.GetProperty("items").EnumerateArray().ToDictionary(
            i => i.GetProperty("table").GetString()!, i => i.GetProperty("status").GetString());
        Assert.Equal("Replace", statuses["clientes"]);
        Assert.Equal("MissingTable", statuses["solo_origen"]);
        // The target's clientes label is still null, which proves the dry run wrote nothing.
        Assert.Null((await JsonOf(await client.GetAsync($"/api/meta/destino/overrides/{target.Schema}/clientes"))).GetProperty("label").GetString());

        // Sólo la parte "table" de una tabla: se conserva lo demás del destino, sus botones incluidos.
        var partial = await JsonOf(await client.PostAsJsonAsync("/api/meta/destino/overrides/copy", new
        {
            request.from, request.schemaMap, apply = true, replaceAll = true, parts = new[] { "table" },
            tables = new[] { source.Schema + ".clientes" },
        }));
        // With parts ["table"] and a single table in tables, only the table-level part of clientes
        // is copied. The label arrives, the source's email pattern does not, and the target's
        // hidden nota and its action survive.
        Assert.True(partial.GetProperty("applied").GetBoolean());
        Assert.Equal(1, partial.GetProperty("copied").GetInt32());
        Assert.Single(partial.GetProperty("items").EnumerateArray());
        var table = await JsonOf(await client.GetAsync($"/api/meta/destino/tables/{target.Schema}/clientes"));
        Assert.Equal("Clientes", table.GetProperty("label").GetString());
        Assert.Equal(JsonValueKind.Null, Column(table, "email").GetProperty("pattern").ValueKind);
        Assert.True(Column(table, "nota").GetProperty("hidden").GetBoolean());

        // Copia total que reemplaza todo: lo que sobra en el destino se borra.
        var full = await JsonOf(await client.PostAsJsonAsync("/api/meta/destino/overrides/copy", new { request.from, request.schemaMap, apply = true, replaceAll = true }));
        Assert.Equal(1, full.GetProperty("copied").GetInt32());
        Assert.Contains(full.GetProperty("items").EnumerateArray(), i => i.GetProperty("status").GetString() == "Removed");
        Assert.Equal("clientes", Assert.Single((await JsonOf(await client.GetAsync("/api/meta/destino/overrides"))).EnumerateArray()).GetProperty("table").GetString());
        table = await JsonOf(await client.GetAsync($"/api/meta/destino/tables/{target.Schema}/clientes"));
        Assert.Equal(".+@.+", Column(table, "email").GetProperty("pattern").GetString());
        Assert.False(Column(table, "nota").GetProperty("hidden").GetBoolean());

        // Copying a connection onto itself is refused with an error keyed "from".
        var same = await client.PostAsJsonAsync("/api/meta/destino/overrides/copy", request with { from = "destino" });
        Assert.True((await Errors(same)).TryGetProperty("from", out _));

        // Only the Postgres seed has the second schema, so the rest of the test runs on that
        // engine alone.
        if (!pg) return;
        // Dos esquemas del origen hacia uno del destino, con la misma tabla: una se copia y la otra sale inválida en el informe.
        await JsonOf(await client.PutAsJsonAsync("/api/connections/origen", new
        {
            id = "origen", name = "origen", engine, connectionString = source.ConnectionString, schemas = new[] { "public", "otro" },
        }));
        await Put("origen", "otro", "clientes", new { label = "Otros" });
        // Both source schemas map to the target's public, and both have clientes. One copy goes
        // through and the other is reported Invalid with a schemaMap error.
        var twoToOne = await JsonOf(await client.PostAsJsonAsync("/api/meta/destino/overrides/copy", new
        {
            request.from, schemaMap = new Dictionary<string, string> { ["public"] = "public", ["otro"] = "public" },
        }));
        var invalid = Assert.Single(twoToOne.GetProperty("items").EnumerateArray(), i => i.GetProperty("status").GetString() == "Invalid");
        Assert.True(invalid.GetProperty("errors").TryGetProperty("schemaMap", out _));
    }

    [Theory]
    [InlineData("Postgres")]
    [InlineData("MySql")]
    public async Task The_diff_shows_changes_made_outside_and_accepting_stores_the_new_snapshot(string engine)
    {
        await using var db = await TestDatabase.CreateAsync(engine, Seed + "CREATE TABLE vieja (id INT PRIMARY KEY);");
        await using var app = new ApiApp();
        var client = await app.LoginAsync();
        await ApiApp.AddConnectionAsync(client, db);
        // Right after the connection is added, the diff is empty, because the first schema read
        // serves as the baseline snapshot.
        Assert.Empty((await JsonOf(await client.GetAsync("/api/meta/demo/diff"))).GetProperty("changes").EnumerateArray());

        // These changes are made directly in the database, outside the API.
        await db.ExecuteAsync("""
            CREATE TABLE nueva (id INT PRIMARY KEY); DROP TABLE vieja;
            ALTER TABLE clientes ADD telefono VARCHAR(20); ALTER TABLE clientes DROP COLUMN nota;
            """);
        // Changing a column type needs different syntax on each engine.
        await db.ExecuteAsync(engine == "Postgres" ? "ALTER TABLE clientes ALTER COLUMN edad TYPE BIGINT" : "ALTER TABLE clientes MODIFY edad BIGINT");
        // refresh reloads the schema, and the diff then compares it against the stored snapshot.
        await JsonOf(await client.PostAsync("/api/meta/demo/refresh", null));
        // Each change is reduced to (kind, table, column), with column null for table-level
        // changes. A HashSet makes the checks independent of order.
        var changes = (await JsonOf(await client.GetAsync("/api/meta/demo/diff"))).GetProperty("changes").EnumerateArray()
            .Select(c => (c.GetProperty("kind").GetString(), c.GetProperty("table").GetString(),
                c.GetProperty("column").ValueKind == JsonValueKind.Null ? null : c.GetProperty("column").GetString()))
            .ToHashSet();
        Assert.Contains(("TableAdded", "nueva", null), changes);
        Assert.Contains(("TableRemoved", "vieja", null), changes);
        Assert.Contains(("ColumnAdded", "clientes", "telefono"), changes);
        Assert.Contains(("ColumnRemoved", "clientes", "nota"), changes);
        Assert.Contains(("ColumnTypeChanged", "clientes", "edad"), changes);

        // Accept stores the current schema as the new snapshot and answers with empty changes and
        // acceptedBy, so the following diff is empty as well.
        var accepted = await JsonOf(await client.PostAsync("/api/meta/demo/diff/accept", null));
        Assert.Empty(accepted.GetProperty("changes").EnumerateArray());
        Assert.Equal("admin", accepted.GetProperty("acceptedBy").GetString());
        Assert.Empty((await JsonOf(await client.GetAsync("/api/meta/demo/diff"))).GetProperty("changes").EnumerateArray());
    }

    [Fact]
    public async Task Another_instance_on_the_same_metadata_reloads_settings_and_schema_from_the_stamps()
    {
        await using var db = await TestDatabase.CreateAsync("Postgres", Seed);
        // A one-second sync interval keeps the wait for the second instance short.
        var sync = new Dictionary<string, string?> { ["Metadata:SyncIntervalSeconds"] = "1" };
        await using var one = new ApiApp(sync);
        var a = await one.LoginAsync();
        await ApiApp.AddConnectionAsync(a, db);
        // new(sync) copies the settings and adds the first instance's DataDirectory. The second
        // instance never adds the connection itself; it finds "demo" through the shared storage.
        await using var two = new ApiApp(new(sync) { ["Storage:DataDirectory"] = one.DataDirectory });
        var b = await two.LoginAsync();
        var table = "/api/meta/demo/tables/public/clientes";
        // Before any setting exists, the second instance reports an empty label.
        Assert.Equal("", (await JsonOf(await b.GetAsync(table))).GetProperty("label").GetString());

        await JsonOf(await a.PutAsJsonAsync("/api/meta/demo/overrides/public/clientes", new { label = "Cartera" }));
        // The label is checked through Eventually because b picks up the change on its own sync
        // interval, not at the moment of a's PUT.
        await Eventually(async () => (await JsonOf(await b.GetAsync(table))).GetProperty("label").GetString() == "Cartera");

        await db.ExecuteAsync("ALTER TABLE clientes ADD telefono VARCHAR(20)");
        await JsonOf(await a.PostAsync("/api/meta/demo/refresh", null));
        // The schema refresh is made only on a, yet b comes to list the new telefono column.
        await Eventually(async () => (await JsonOf(await b.GetAsync(table))).GetProperty("columns").EnumerateArray()
            .Any(c => c.GetProperty("name").GetString() == "telefono"));
    }
}
