/*
 * Tests for the OData feed at /odata/{connection}. It needs a Pro plan and answers a client that
 * sends an access token by Basic authentication, serving a service document, EDM metadata and
 * paged JSON sets. ProTokenClientAsync is shared with the MCP tests. Seed builds a clientes table
 * with varied column types, a pedidos table with a foreign key and a numbers table one row past
 * the page size. The second test checks refused query options, unknown names and the MCP route
 * when MCP is left disabled.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using static Mantenedores.Tests.Api.ApiApp;

namespace Mantenedores.Tests.Api;

public sealed class ODataTests
{
    /// <summary>Inicia la prueba Pro y devuelve un cliente que entra con un token de acceso, como Power BI.</summary>
    internal static async Task<HttpClient> ProTokenClientAsync(ApiApp app, HttpClient session)
    {
        // The trial comes first because the feed answers 403 on Free.
        await JsonOf(await session.PostAsync("/api/license/trial", null));
        var secret = (await JsonOf(await session.PostAsJsonAsync("/api/tokens", new { name = "bi" })))
            .GetProperty("secret").GetString();
        var client = app.CreateClient();
        client.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("bi:" + secret)));
        return client;
    }

    private static string Seed(string engine) =>
        "CREATE TABLE clientes (id INT PRIMARY KEY, nombre VARCHAR(40) NOT NULL, saldo DECIMAL(10,2), " +
        "peso DOUBLE PRECISION, grande NUMERIC(30,2), activo BOOLEAN, alta DATE); " +
        "CREATE TABLE pedidos (id INT PRIMARY KEY, cliente_id INT, FOREIGN KEY (cliente_id) REFERENCES clientes(id)); " +
        "CREATE TABLE numeros (n INT PRIMARY KEY); " +
        "INSERT INTO clientes VALUES (1, 'Ana', 10.5, 1.5, 1, true, '2024-01-02'), (2, 'Beto', 20, null, null, false, null), " +
        "(3, 'Carla', null, null, null, true, null); INSERT INTO pedidos VALUES (1, 2); " +
        (engine == "Postgres" ? "INSERT INTO numeros SELECT generate_series(1, 5001);" : "INSERT INTO numeros SELECT seq FROM seq_1_to_5001;");

    [Theory]
    [InlineData("Postgres")]
    [InlineData("MySql")]
    public async Task The_feed_serves_its_service_document_metadata_and_pages_with_an_access_token(string engine)
    {
        await using var db = await TestDatabase.CreateAsync(engine, Seed(engine));
        await using var app = new ApiApp();
        var admin = await app.LoginAsync();
        await ApiApp.AddConnectionAsync(admin, db);

        // An anonymous request gets 401 with a Basic challenge, so clients know to send
        // credentials.
        var anon = await app.CreateClient().GetAsync("/odata/demo/");
        Assert.Equal(HttpStatusCode.Unauthorized, anon.StatusCode);
        Assert.StartsWith("Basic realm=\"Celdo\"", anon.Headers.WwwAuthenticate.ToString());
        // The logged-in admin on Free gets 403 with a message naming the Pro plan.
        var free = await admin.GetAsync("/odata/demo/$metadata");
        Assert.Equal(HttpStatusCode.Forbidden, free.StatusCode);
        Assert.Contains("disponible desde el plan Pro", await free.Content.ReadAsStringAsync());

        var bi = await ProTokenClientAsync(app, admin);
        var s = db.Schema;
        var service = await JsonOf(await bi.GetAsync("/odata/demo/"));
        // Entity sets are named schema_table and sorted before the comparison.
        Assert.Equal([$"{s}_clientes", $"{s}_numeros", $"{s}_pedidos"],
            service.GetProperty("value").EnumerateArray().Select(v => v.GetProperty("url").GetString()).Order());

        // This is the EDM namespace of OData CSDL, which every element lookup below must be
        // qualified with.
        var edm = XNamespace.Get("http://docs.oasis-open.org/odata/ns/edm");
        var meta = XDocument.Parse(await bi.GetStringAsync("/odata/demo/$metadata"));
        var clientes = meta.Descendants(edm + "EntityType").Single(e => (string?)e.Attribute("Name") == $"{s}_clientes");
        Assert.Equal("id", (string?)clientes.Element(edm + "Key")!.Element(edm + "PropertyRef")!.Attribute("Name"));
        var types = clientes.Elements(edm + "Property").ToDictionary(p => (string)p.Attribute("Name")!, p => (string)p.Attribute("Type")!);
        // INT is exposed as Int64. DECIMAL(10,2) and DOUBLE both appear as Decimal, while
        // NUMERIC(30,2) appears as String.
        Assert.Equal(new Dictionary<string, string>
        {
            ["id"] = "Edm.Int64", ["nombre"] = "Edm.String", ["saldo"] = "Edm.Decimal", ["peso"] = "Edm.Decimal",
            ["grande"] = "Edm.String", ["activo"] = "Edm.Boolean", ["alta"] = "Edm.Date",
        }, types);
        // The NOT NULL column carries Nullable="false".
        Assert.Equal("false", (string?)clientes.Elements(edm + "Property").Single(p => (string?)p.Attribute("Name") == "nombre").Attribute("Nullable"));
        var pedidos = meta.Descendants(edm + "EntityType").Single(e => (string?)e.Attribute("Name") == $"{s}_pedidos");
        // A foreign key adds a cliente_id__label property holding the referenced client's display
        // text.
        Assert.Contains(pedidos.Elements(edm + "Property"), p => (string?)p.Attribute("Name") == "cliente_id__label");
        Assert.Equal($"Velnebex.{s}_clientes", (string?)meta.Descendants(edm + "EntitySet")
            .Single(e => (string?)e.Attribute("Name") == $"{s}_clientes").Attribute("EntityType"));

        // One row remains after $top=2, yet no nextLink is sent: $top caps the result instead of
        // paging it. $select also narrows the context URL.
        var page = await JsonOf(await bi.GetAsync($"/odata/demo/{s}_clientes?$select=id,nombre&$orderby=nombre desc&$top=2"));
        Assert.EndsWith($"/odata/demo/$metadata#{s}_clientes(id,nombre)", page.GetProperty("@odata.context").GetString());
        Assert.Equal("[{\"id\":3,\"nombre\":\"Carla\"},{\"id\":2,\"nombre\":\"Beto\"}]", page.GetProperty("value").GetRawText());
        Assert.False(page.TryGetProperty("@odata.nextLink", out _));
        // With $skip=1 ordered by id, the row is id 2, whose false boolean and null date come
        // through as JSON false and null.
        page = await JsonOf(await bi.GetAsync($"/odata/demo/{s}_clientes?$orderby=id&$skip=1&$top=1"));
        var row = page.GetProperty("value")[0];
        Assert.Equal(2, row.GetProperty("id").GetInt32());
        Assert.False(row.GetProperty("activo").GetBoolean());
        Assert.Equal(JsonValueKind.Null, row.GetProperty("alta").ValueKind);
        page = await JsonOf(await bi.GetAsync($"/odata/demo/{s}_pedidos"));
        Assert.Equal("Beto", page.GetProperty("value")[0].GetProperty("cliente_id__label").GetString());

        // Páginas de 5000 filas: la siguiente llega por @odata.nextLink con $skiptoken.
        page = await JsonOf(await bi.GetAsync($"/odata/demo/{s}_numeros?$orderby=n"));
        // The first page holds exactly 5000 rows, and the next link carries 5000 as its skiptoken.
        Assert.Equal(5000, page.GetProperty("value").GetArrayLength());
        var next = page.GetProperty("@odata.nextLink").GetString()!;
        Assert.Contains("$skiptoken=5000", next);
        page = await JsonOf(await bi.GetAsync(next));
        // Following the link returns only row 5001, with no further link.
        Assert.Equal("[{\"n\":5001}]", page.GetProperty("value").GetRawText());
        Assert.False(page.TryGetProperty("@odata.nextLink", out _));
    }

    [Fact]
    public async Task Refused_options_and_unknown_names_answer_with_the_reason()
    {
        await using var db = await TestDatabase.CreateAsync("Postgres", Seed("Postgres"));
        await using var app = new ApiApp();
        var admin = await app.LoginAsync();
        await ApiApp.AddConnectionAsync(admin, db);
        var bi = await ProTokenClientAsync(app, admin);

        // Filtering, expansion and count each answer 501 with a message that starts with the
        // option name.
        foreach (var option in new[] { "$filter=id eq 1", "$expand=x", "$count=true" })
        {
            var res = await bi.GetAsync("/odata/demo/public_clientes?" + option);
            Assert.Equal(HttpStatusCode.NotImplemented, res.StatusCode);
            var error = (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetProperty("message").GetString();
            Assert.StartsWith(option.Split('=')[0] + " no está disponible", error);
        }
        // An unknown $select property is refused with 422 and named in the message.
        var bad = await bi.GetAsync("/odata/demo/public_clientes?$select=id,nada");
        Assert.Equal(HttpStatusCode.UnprocessableEntity, bad.StatusCode);
        Assert.Contains("'nada' no es una propiedad", await bad.Content.ReadAsStringAsync());
        // The label property is part of the output, but ordering by it is refused.
        bad = await bi.GetAsync("/odata/demo/public_pedidos?$orderby=cliente_id__label");
        Assert.Equal(HttpStatusCode.UnprocessableEntity, bad.StatusCode);
        // An unknown entity set or an unknown connection both answer 404.
        Assert.Equal(HttpStatusCode.NotFound, (await bi.GetAsync("/odata/demo/public_nada")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await bi.GetAsync("/odata/otra/")).StatusCode);
        // Sin Mcp:Enabled el servidor MCP no existe.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsJsonAsync("/api/mcp", new { jsonrpc = "2.0", id = 1, method = "tools/list" })).StatusCode);
    }
}
