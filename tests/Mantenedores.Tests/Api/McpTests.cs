/*
 * Tests for the MCP server, which speaks JSON-RPC over HTTP. An assistant holding a Pro access
 * token lists the tools, reads the schema, previews and proposes settings, and builds a dashboard;
 * the second test limits access by role, profile connection, sample permission and a rate limit.
 * RpcAsync sends one request that accepts JSON or an event stream and unwraps the event-stream
 * form. CallAsync wraps tools/call and parses the tool's text content as JSON, or keeps it as a
 * string when the tool flagged an error. Each test turns MCP on through configuration.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Mantenedores.Api.Auth;
using static Mantenedores.Tests.Api.ApiApp;

namespace Mantenedores.Tests.Api;

public sealed class McpTests
{
    /// <summary>
    /// The created_at dates are not in id order. A two-row sample ordered by created_at, newest
    /// first, therefore gives ids 2 and 3.
    /// </summary>
    private const string Seed =
        "CREATE TABLE clientes (id INT PRIMARY KEY, nombre VARCHAR(40) NOT NULL, created_at DATE); " +
        "INSERT INTO clientes VALUES (1, 'Ana', '2024-01-02'), (2, 'Beto', '2024-03-04'), (3, 'Carla', '2024-02-03');";

    /// <summary>Un mensaje JSON-RPC como lo manda un cliente MCP; la respuesta puede llegar como evento SSE.</summary>
    private static async Task<(HttpStatusCode Status, JsonElement Body)> RpcAsync(HttpClient client, string method, object? @params = null)
    {
        // id is always 1, since each call waits for its own reply. params falls back to an empty
        // object for methods that take none.
        var req = new HttpRequestMessage(HttpMethod.Post, "/api/mcp")
        {
            Content = JsonContent.Create(new { jsonrpc = "2.0", id = 1, method, @params = @params ?? new { } }),
        };
        // A streamable HTTP MCP client accepts both media types, and the server may answer in
        // either.
        req.Headers.Accept.ParseAdd("application/json");
        req.Headers.Accept.ParseAdd("text/event-stream");
        var res = await client.SendAsync(req);
        var text = await res.Content.ReadAsStringAsync();
        if (res.Content.Headers.ContentType?.MediaType == "text/event-stream")
            text = text.Split('\n').Last(l => l.StartsWith("data:"))["data:".Length..];
        // An empty body, as on a 403 or 404, yields a default element instead of a parse failure.
        return (res.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    /// <summary>Llama una herramienta: si fue error de herramienta, y su resultado (texto o JSON).</summary>
    private static async Task<(bool IsError, JsonElement Result)> CallAsync(HttpClient client, string tool, object? args = null)
    {
        var (status, body) = await RpcAsync(client, "tools/call", new { name = tool, arguments = args ?? new { } });
        // Tool failures still arrive as HTTP 200 with isError set, so any other status fails here
        // and shows the body.
        Assert.True(status == HttpStatusCode.OK, $"{status} {body}");
        var result = body.GetProperty("result");
        var isError = result.TryGetProperty("isError", out var e) && e.GetBoolean();
        var text = result.GetProperty("content")[0].GetProperty("text").GetString()!;
        // Only the first content item is read. A successful result must be JSON text, while an
        // error text is wrapped as a JSON string so that GetString works on it.
        return (isError, isError ? JsonSerializer.SerializeToElement(text) : JsonDocument.Parse(text).RootElement.Clone());
    }

    [Theory]
    [InlineData("Postgres")]
    [InlineData("MySql")]
    public async Task An_assistant_reads_the_schema_proposes_settings_and_builds_a_dashboard(string engine)
    {
        await using var db = await TestDatabase.CreateAsync(engine, Seed);
        // Without this setting the MCP route does not exist.
        await using var app = new ApiApp(new() { ["Mcp:Enabled"] = "true" });
        var admin = await app.LoginAsync();
        await ApiApp.AddConnectionAsync(admin, db, allowSamples: true);
        var info = await admin.GetFromJsonAsync<JsonElement>("/api/tokens/mcp");
        Assert.True(info.GetProperty("enabled").GetBoolean());
        Assert.Equal("api/mcp", info.GetProperty("path").GetString());
        // The admin's own client, still on Free and without a token, is refused with 403.
        var (status, body) = await RpcAsync(admin, "tools/list");
        Assert.Equal(HttpStatusCode.Forbidden, status);

        // ProTokenClientAsync starts the trial and returns a client that sends a fresh access
        // token with Basic authentication.
        var ai = await ODataTests.ProTokenClientAsync(app, admin);
        (status, body) = await RpcAsync(ai, "initialize", new
        {
            protocolVersion = "2025-06-18", capabilities = new { }, clientInfo = new { name = "pruebas", version = "1" },
        });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("celdo", body.GetProperty("result").GetProperty("serverInfo").GetProperty("name").GetString());
        (_, body) = await RpcAsync(ai, "tools/list");
        // Tool names are sorted before the comparison, so the server's order does not matter.
        Assert.Equal(
            ["create_dashboard", "get_table", "list_connections", "list_dashboards", "list_proposals", "list_tables",
             "preview_settings", "preview_widget", "propose_settings", "sample_rows", "suggest_settings"],
            body.GetProperty("result").GetProperty("tools").EnumerateArray().Select(t => t.GetProperty("name").GetString()).Order());

        var (error, result) = await CallAsync(ai, "list_connections");
        // The raw text is compared, which fixes property names and their order, including
        // allowSamples from how the connection was added.
        Assert.Equal("[{\"id\":\"demo\",\"name\":\"demo\",\"engine\":\"" + engine + "\",\"schemas\":[\"" + db.Schema + "\"],\"allowSamples\":true}]",
            result.GetRawText());
        (_, result) = await CallAsync(ai, "list_tables", new { connection = "demo" });
        Assert.Equal("nombre", result.GetProperty("tables")[0].GetProperty("displayColumn").GetString());
        var t = new { connection = "demo", schema = db.Schema, table = "clientes" };
        (_, result) = await CallAsync(ai, "get_table", t);
        Assert.Equal(3, result.GetProperty("catalog").GetProperty("columns").GetArrayLength());
        // No settings have been saved yet, so currentSettings is absent.
        Assert.False(result.TryGetProperty("currentSettings", out _));
        (_, result) = await CallAsync(ai, "suggest_settings", t);
        // Suggestions carry ids in kind:column form. Here created_at is flagged as technical.
        Assert.Contains(result.EnumerateArray(), s => s.GetProperty("id").GetString() == "technical:created_at");
        (_, result) = await CallAsync(ai, "sample_rows", new { t.connection, t.schema, t.table, take = 2 });
        Assert.Equal("[2,3]", JsonSerializer.Serialize(result.GetProperty("rows").EnumerateArray().Select(r => r.GetProperty("id").GetInt32())));
        // orderedBy reports the columns the sample was sorted on, created_at and then id.
        Assert.Equal("[\"created_at\",\"id\"]", result.GetProperty("orderedBy").GetRawText());

        var settings = new { label = "Cartera" };
        (_, result) = await CallAsync(ai, "preview_settings", new { t.connection, t.schema, t.table, settings });
        Assert.Empty(result.GetProperty("errors").EnumerateObject());
        Assert.Equal("Cartera", result.GetProperty("table").GetProperty("label").GetString());
        (error, result) = await CallAsync(ai, "propose_settings", new { t.connection, t.schema, t.table, settings, reason = "Más claro" });
        Assert.False(error, result.ToString());
        var id = result.GetProperty("id").GetString();
        var pending = await admin.GetFromJsonAsync<JsonElement>("/api/meta/demo/proposals");
        Assert.Equal([id], pending.EnumerateArray().Select(p => p.GetProperty("id").GetString()));
        (_, result) = await CallAsync(ai, "list_proposals", new { connection = "demo" });
        Assert.Equal("Más claro", result[0].GetProperty("reason").GetString());

        // Counting clientes gives 3 in the preview. create_dashboard then saves the same widget,
        // and the dashboard count becomes 1.
        var widget = new { title = "Clientes", type = "Number", t.connection, t.schema, t.table, query = new { function = "Count" } };
        (_, result) = await CallAsync(ai, "preview_widget", new { widget });
        Assert.Equal(3, result.GetProperty("rows")[0].GetProperty("value").GetInt32());
        (error, result) = await CallAsync(ai, "create_dashboard", new { name = "Resumen", widgets = new[] { widget } });
        Assert.False(error, result.ToString());
        (_, result) = await CallAsync(ai, "list_dashboards");
        Assert.Equal(1, result.GetProperty("used").GetInt32());
        Assert.Equal("Resumen", result.GetProperty("items")[0].GetProperty("dashboard").GetProperty("name").GetString());
    }

    [Fact]
    public async Task It_needs_ConfigureTables_keeps_to_the_user_s_connections_and_answers_errors_as_tool_errors()
    {
        await using var db = await TestDatabase.CreateAsync("Postgres", Seed);
        // HeavyPermits of 2 lets two sample calls through and refuses the third. One extra user
        // has no role, and the other has the configurator role.
        await using var app = new ApiApp(new()
        {
            ["Mcp:Enabled"] = "true", ["RateLimit:HeavyPermits"] = "2",
            ["Auth:Users:1:Username"] = "ana", ["Auth:Users:1:PasswordHash"] = PasswordHasher.Hash("Clave-de-ana1"),
            ["Auth:Users:2:Username"] = "eva", ["Auth:Users:2:PasswordHash"] = PasswordHasher.Hash("Clave-de-eva1"),
            ["Auth:Users:2:Roles:0"] = "mnt-configurador",
        });
        var admin = await app.LoginAsync();
        await ApiApp.AddConnectionAsync(admin, db);
        await StartTrialAsync(admin);
        // otra allows samples, while demo was added without them.
        await ApiApp.AddConnectionAsync(admin, db, "otra", allowSamples: true);
        // The profile gives the configurator only view access on otra, so demo is hidden from that
        // user.
        var profile = new { name = "Config", users = new[] { "eva" }, connections = new { otra = new { operations = new[] { "view" } } } };
        Assert.True((await admin.PutAsJsonAsync("/api/security/profiles/config", profile)).IsSuccessStatusCode);

        var ana = await app.LoginAsync("ana", "Clave-de-ana1");
        // A user without the configurator role gets 403 even for tools/list.
        Assert.Equal(HttpStatusCode.Forbidden, (await RpcAsync(ana, "tools/list")).Status);

        var eva = await app.LoginAsync("eva", "Clave-de-eva1");
        var (error, result) = await CallAsync(eva, "list_connections");
        // list_connections follows the profile, so only otra is listed.
        Assert.Equal(["otra"], result.EnumerateArray().Select(c => c.GetProperty("id").GetString()));
        (error, result) = await CallAsync(eva, "list_tables", new { connection = "demo" });
        Assert.True(error);
        // The hidden connection is reported as missing, not as forbidden.
        Assert.Contains("La conexión 'demo' no existe", result.GetString());
        // The schema is public because this test runs only on Postgres.
        var sample = new { connection = "otra", schema = "public", table = "clientes" };
        Assert.False((await CallAsync(eva, "sample_rows", sample)).IsError);
        Assert.False((await CallAsync(eva, "sample_rows", sample)).IsError);
        (error, result) = await CallAsync(eva, "sample_rows", sample);
        // The third sample in a row hits the heavy-call limit and comes back as a tool error, not
        // an HTTP failure.
        Assert.True(error);
        Assert.Contains("Demasiadas muestras seguidas", result.GetString());

        (error, result) = await CallAsync(admin, "sample_rows", new { connection = "demo", schema = "public", table = "clientes" });
        // The admin asked for a sample on demo, which was added without samples, so the tool
        // refuses even the admin.
        Assert.True(error);
        Assert.Contains("no permite ver una muestra de datos", result.GetString());
        (error, result) = await CallAsync(admin, "get_table", new { connection = "demo", schema = "public", table = "nada" });
        Assert.True(error);
        // An unknown table is named schema.table in the error message.
        Assert.Contains("La tabla 'public.nada' no existe en 'demo'", result.GetString());
        (error, result) = await CallAsync(admin, "propose_settings", new
        {
            connection = "demo", schema = "public", table = "clientes", settings = new { displayColumn = "nada" }, reason = "x",
        });
        Assert.True(error);
        // An invalid displayColumn makes propose_settings fail with the field name as prefix, and
        // no proposal is stored.
        Assert.Contains("displayColumn: ", result.GetString());
        Assert.Empty(await admin.GetFromJsonAsync<JsonElement[]>("/api/meta/demo/proposals") ?? []);
    }
}
