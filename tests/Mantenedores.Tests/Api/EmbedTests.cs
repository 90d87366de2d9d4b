/*
 * Integration tests for embedding, where a host page signs an HS256 JWT with an app secret and
 * trades it at the session endpoint for a bearer token of limited reach. The first test follows an
 * app's lifecycle: the plan gate, creation with a secret shown only once, frame-ancestors headers
 * that follow enabled origins, the cap of three apps, secret rotation and deletion. The second
 * seeds the same schema on each engine, links a profile, an app and two dashboards, then checks
 * which routes, tables, rows and dashboards the session can reach. The private helpers build the
 * host token, a bearer client, the shared profile and the app request body.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using static Mantenedores.Tests.Api.DashboardTests;
using static Mantenedores.Tests.Api.ApiApp;

namespace Mantenedores.Tests.Api;

/// <summary>
/// Each test creates and disposes its own ApiApp, so apps, profiles, secrets and sessions never
/// carry over between tests.
/// </summary>
public sealed class EmbedTests
{
    /// <summary>El JWT que firma la aplicación anfitriona con el secreto de su app (HS256).</summary>
    private static string HostToken(string kid, string secret, object[] res, DateTime? expires = null,
        Dictionary<string, object>? filters = null, string[]? perm = null)
    {
        // sub is fixed, so every session maps to the same host user, which appears as
        // app:portal/u-1. perm falls back to an empty array, so the claim is always present, even
        // if it grants nothing.
        var claims = new Dictionary<string, object> { ["sub"] = "u-1", ["res"] = res, ["perm"] = perm ?? [] };
        // The filters claim is left out entirely when no filters are given, rather than sent as an
        // empty object.
        if (filters is not null) claims["filters"] = filters;
        // NotBefore and IssuedAt sit ten minutes in the past to absorb clock skew. The default
        // expiry of ten minutes ahead stays inside the one-hour ceiling that the session endpoint
        // enforces.
        var now = DateTime.UtcNow;
        // The key id goes into the JWT header and carries the app id, which is how the server
        // selects the secret. The HMAC key is the secret's UTF-8 bytes, so appending one character
        // yields a signature the server rejects.
        return new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Claims = claims, Expires = expires ?? now.AddMinutes(10), NotBefore = now.AddMinutes(-10), IssuedAt = now.AddMinutes(-10),
            SigningCredentials = new(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(secret)) { KeyId = kid }, SecurityAlgorithms.HmacSha256),
        });
    }

    /// <summary>
    /// A new client is built on every call, so a session token set here never reaches the admin or
    /// anonymous clients.
    /// </summary>
    private static HttpClient Bearer(ApiApp app, string token)
    {
        var c = app.CreateClient();
        c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return c;
    }

    /// <summary>
    /// Creates or replaces a profile whose id doubles as its name. It may view dashboards and run
    /// every data operation on the demo connection, and embed apps point at it through profileId.
    /// </summary>
    private static Task<HttpResponseMessage> PutProfileAsync(HttpClient admin, string id) =>
        admin.PutAsJsonAsync($"/api/security/profiles/{id}", new
        {
            name = id, dashboards = new[] { "view" },
            connections = new Dictionary<string, object> { ["demo"] = new { operations = new[] { "view", "create", "update", "delete" } } },
        });

    /// <summary>
    /// filterColumns maps a schema.table.filter key to the column that filter is matched against in
    /// that table. unfiltered lists schema.table names that stay visible although no filter lands
    /// on them. Both default to null.
    /// </summary>
    private static object App(string name, string origin, object? filterColumns = null, string[]? unfiltered = null) =>
        new { name, origins = new[] { origin }, profileId = "portal", filterColumns, unfiltered };

    [Fact]
    public async Task Embed_apps_are_Pro_three_at_most_with_a_secret_shown_once_and_their_origins_may_frame_the_embed_pages()
    {
        // This configured origin is always listed first in frame-ancestors, ahead of any app
        // origins.
        await using var app = new ApiApp(new() { ["Embed:AllowedOrigins:0"] = "https://intranet.example" });
        var admin = await app.LoginAsync();
        // With no enabled app, every response refuses framing through both headers, here seen on
        // the health route.
        var res = await admin.GetAsync("/api/health");
        Assert.Equal("DENY", res.Headers.GetValues("X-Frame-Options").Single());
        Assert.Equal("frame-ancestors 'none'", res.Headers.GetValues("Content-Security-Policy").Single());

        var list = await JsonOf(await admin.GetAsync("/api/embed/apps"));
        // On the Free plan the app limit is 0 and canCreate is false, so the create request just
        // below returns 403.
        Assert.Equal((0, false), (list.GetProperty("limit").GetInt32(), list.GetProperty("canCreate").GetBoolean()));
        Assert.Equal(HttpStatusCode.Forbidden, (await admin.PostAsJsonAsync("/api/embed/apps", App("portal", "https://portal.example"))).StatusCode);
        // The trial lifts the limit, and the profile is created before the app because the app
        // names it in profileId.
        await StartTrialAsync(admin);
        await JsonOf(await PutProfileAsync(admin, "portal"));
        // An origin that carries a path is refused with 422, while the same scheme and host
        // without the path is accepted below.
        res = await admin.PostAsJsonAsync("/api/embed/apps", App("portal", "https://portal.example/ruta"));
        Assert.Equal(HttpStatusCode.UnprocessableEntity, res.StatusCode);

        var created = await JsonOf(await admin.PostAsJsonAsync("/api/embed/apps", App("portal", "https://portal.example")));
        var id = created.GetProperty("app").GetProperty("id").GetString()!;
        // The secret appears only in this creation response and starts with a fixed prefix.
        var secret = created.GetProperty("secret").GetString()!;
        Assert.StartsWith("csk_", secret);
        res = await admin.GetAsync("/api/embed/apps");
        // The listing must never echo the secret back.
        Assert.DoesNotContain(secret, await res.Content.ReadAsStringAsync());
        // Once an app is enabled, its origin is appended after the configured one. X-Frame-Options
        // is dropped because it cannot name specific origins.
        Assert.Equal("frame-ancestors https://intranet.example https://portal.example", res.Headers.GetValues("Content-Security-Policy").Single());
        Assert.False(res.Headers.Contains("X-Frame-Options"));

        // Setting enabled to false also renames the app. The disabled app's origin then leaves
        // frame-ancestors, leaving only the configured origin.
        var updated = await JsonOf(await admin.PutAsJsonAsync($"/api/embed/apps/{id}", new { name = "portal b", origins = new[] { "https://portal.example" }, profileId = "portal", enabled = false }));
        Assert.Equal("portal b", updated.GetProperty("name").GetString());
        res = await admin.GetAsync("/api/embed/apps");
        Assert.Equal("frame-ancestors https://intranet.example", res.Headers.GetValues("Content-Security-Policy").Single());

        // The disabled app still counts toward the cap: it plus dos and tres make three, so cuatro
        // is refused with 403 and a message naming the limit of 3.
        await JsonOf(await admin.PostAsJsonAsync("/api/embed/apps", App("dos", "https://dos.example")));
        await JsonOf(await admin.PostAsJsonAsync("/api/embed/apps", App("tres", "https://tres.example")));
        res = await admin.PostAsJsonAsync("/api/embed/apps", App("cuatro", "https://cuatro.example"));
        Assert.Equal(HttpStatusCode.Forbidden, res.StatusCode);
        Assert.Contains("permite 3", await res.Content.ReadAsStringAsync());

        // Rotation returns a new secret. Deleting twice gives 204 and then 404, so deletion cannot
        // be repeated.
        var rotated = await JsonOf(await admin.PostAsync($"/api/embed/apps/{id}/secret", null));
        Assert.NotEqual(secret, rotated.GetProperty("secret").GetString());
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/embed/apps/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/api/embed/apps/{id}")).StatusCode);
    }

    [Theory]
    [InlineData("Postgres")]
    [InlineData("MySql")]
    public async Task An_embed_session_reaches_only_its_routes_tables_dashboards_and_rows(string engine)
    {
        // Client 1 owns orders 1 and 2, and client 2 owns order 3. Neither secretos nor regiones
        // has a column the filter could land on.
        await using var db = await TestDatabase.CreateAsync(engine,
            "CREATE TABLE clientes (id INT PRIMARY KEY, nombre VARCHAR(40)); " +
            "CREATE TABLE pedidos (id INT PRIMARY KEY, cliente_id INT, total INT, FOREIGN KEY (cliente_id) REFERENCES clientes(id)); " +
            "CREATE TABLE secretos (id INT PRIMARY KEY); CREATE TABLE regiones (id INT PRIMARY KEY); " +
            "INSERT INTO clientes VALUES (1, 'Uno'), (2, 'Dos'); INSERT INTO pedidos VALUES (1, 1, 10), (2, 1, 20), (3, 2, 30);");
        await using var app = new ApiApp();
        var admin = await app.LoginAsync();
        // The connection is reached as demo in every route below, with the database schema as the
        // second path segment.
        await ApiApp.AddConnectionAsync(admin, db);
        await StartTrialAsync(admin);
        await JsonOf(await PutProfileAsync(admin, "portal"));
        // The cliente_id filter is mapped onto clientes.id because clientes has no cliente_id
        // column. regiones is declared unfiltered, and secretos is not.
        var created = await JsonOf(await admin.PostAsJsonAsync("/api/embed/apps",
            App("portal", "https://portal.example", new Dictionary<string, string> { [$"{db.Schema}.clientes.cliente_id"] = "id" }, [$"{db.Schema}.regiones"])));
        var kid = created.GetProperty("app").GetProperty("id").GetString()!;
        var secret = created.GetProperty("secret").GetString()!;
        // Both dashboards count pedidos and are shared with the portal profile, but only the first
        // appears in the token scope.
        var widgets = new[] { Widget(db, "n", "Number", new { function = "Count" }, "pedidos") };
        var dash = (await JsonOf(await admin.PostAsJsonAsync("/api/dashboards",
            new { name = "Pedidos", widgets, shares = new[] { new { profile = "portal" } } }))).GetProperty("dashboard").GetProperty("id").GetString();
        var other = (await JsonOf(await admin.PostAsJsonAsync("/api/dashboards",
            new { name = "Otro", widgets, shares = new[] { new { profile = "portal" } } }))).GetProperty("dashboard").GetProperty("id").GetString();

        // Scope entries are typed strings: table:connection/schema/table for tables and
        // dashboard:id for dashboards.
        object[] scope = [$"table:demo/{db.Schema}/clientes", $"table:demo/{db.Schema}/secretos", $"table:demo/{db.Schema}/regiones", $"dashboard:{dash}"];
        // The filter value 1 confines every filtered table to rows of client 1.
        var filters = new Dictionary<string, object> { ["cliente_id"] = 1 };
        // The session endpoint needs no login, only the signed host token in the body.
        var anon = app.CreateClient();
        var session = await JsonOf(await anon.PostAsJsonAsync("/api/embed/session",
            new { token = HostToken(kid, secret, scope, filters: filters, perm: ["create", "edit"]) }));
        // From here on the returned session token authenticates requests, not the host JWT. It
        // carries a fixed prefix.
        var emb = Bearer(app, session.GetProperty("token").GetString()!);
        Assert.StartsWith("emb_", session.GetProperty("token").GetString());
        Assert.Equal("app:portal/u-1", (await emb.GetFromJsonAsync<JsonElement>("/api/auth/me")).GetProperty("name").GetString());

        // Solo las rutas permitidas, las tablas del alcance (las del dashboard incluidas) y las filas del filtro.
        Assert.Equal(HttpStatusCode.Forbidden, (await emb.GetAsync("/api/security/users")).StatusCode);
        // Even with edit in perm, changing a dashboard is refused.
        Assert.Equal(HttpStatusCode.Forbidden, (await emb.PutAsJsonAsync($"/api/dashboards/{dash}", new { name = "x" })).StatusCode);
        // La ruta excluida lo está con cualquier mayúscula: la cierra la compuerta, no el endpoint.
        Assert.Contains("embebida", await (await emb.GetAsync("/api/dashboards/Profiles")).Content.ReadAsStringAsync());
        // Una tabla del alcance donde ningún filtro cae en una columna no existe, salvo que la app la declare sin filtro.
        Assert.Equal(HttpStatusCode.NotFound, (await emb.GetAsync($"/api/data/demo/{db.Schema}/secretos")).StatusCode);
        // regiones is readable only because the app declared it unfiltered. secretos, which sits
        // in the same scope, answered 404 just above.
        Assert.Equal(HttpStatusCode.OK, (await emb.GetAsync($"/api/data/demo/{db.Schema}/regiones")).StatusCode);
        var clientes = await emb.GetFromJsonAsync<JsonElement>($"/api/data/demo/{db.Schema}/clientes");
        // clientes filtered on id = 1 leaves only the first client.
        Assert.Equal(["Uno"], clientes.GetProperty("rows").EnumerateArray().Select(r => r.GetProperty("nombre").GetString()));
        var pedidos = await emb.GetFromJsonAsync<JsonElement>($"/api/data/demo/{db.Schema}/pedidos");
        // pedidos is filtered on its own cliente_id column, which keeps orders 1 and 2 out of the
        // three.
        Assert.Equal([1, 2], pedidos.GetProperty("rows").EnumerateArray().Select(r => r.GetProperty("id").GetInt32()));
        // The dashboard widget applies the same filter, so it counts 2 rather than 3.
        Assert.Equal(2, (await RowsAsync(emb, $"/api/dashboards/{dash}/widgets/n/data"))[0].GetProperty("value").GetInt32());
        // A dashboard outside the scope answers 404, not 403, even though it is shared with the
        // profile.
        Assert.Equal(HttpStatusCode.NotFound, (await emb.GetAsync($"/api/dashboards/{other}")).StatusCode);
        // La columna del filtro queda fija: el pedido nuevo es del cliente 1 aunque pida el 2.
        await JsonOf(await emb.PostAsJsonAsync($"/api/data/demo/{db.Schema}/pedidos", new { id = 4, cliente_id = 2, total = 5 }));
        // The row is read back through admin, which has no filter, to see the value that was
        // actually stored.
        var row = await admin.GetFromJsonAsync<JsonElement>($"/api/data/demo/{db.Schema}/pedidos/row?id=4");
        Assert.Equal(1, row.GetProperty("cliente_id").GetInt32());
        // Order 1 belongs to client 1, so the update succeeds. Order 3 belongs to client 2, so it
        // is reported missing. Delete is forbidden because perm lacks delete, even though the
        // profile grants it.
        await JsonOf(await emb.PutAsJsonAsync($"/api/data/demo/{db.Schema}/pedidos/row?id=1", new { total = 11 }));
        Assert.Equal(HttpStatusCode.NotFound, (await emb.PutAsJsonAsync($"/api/data/demo/{db.Schema}/pedidos/row?id=3", new { total = 31 })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await emb.DeleteAsync($"/api/data/demo/{db.Schema}/pedidos/row?id=4")).StatusCode);
        // Un alcance de sólo ver deja de solo lectura las columnas que el perfil deja editar.
        var viewer = Bearer(app, (await JsonOf(await anon.PostAsJsonAsync("/api/embed/session",
            new { token = HostToken(kid, secret, scope, filters: filters, perm: ["view"]) }))).GetProperty("token").GetString()!);
        // This session is made from the same scope and filters but with perm view only.
        var meta = await viewer.GetFromJsonAsync<JsonElement>($"/api/meta/demo/tables/{db.Schema}/clientes");
        Assert.True(meta.GetProperty("columns").EnumerateArray().Single(c => c.GetProperty("name").GetString() == "nombre").GetProperty("isReadOnly").GetBoolean());

        // Firma ajena, token vencido o app desconocida: 401; más de una hora: se rechaza.
        foreach (var bad in new[]
        {
            HostToken(kid, secret + "x", scope), HostToken(kid, secret, scope, DateTime.UtcNow.AddMinutes(-5)),
            HostToken("otra", secret, scope),
        })
            Assert.Equal(HttpStatusCode.Unauthorized, (await anon.PostAsJsonAsync("/api/embed/session", new { token = bad })).StatusCode);
        // A token that lives two hours is well signed but outlives the one-hour ceiling, so the
        // answer is 422 rather than 401.
        Assert.Equal(HttpStatusCode.UnprocessableEntity,
            (await anon.PostAsJsonAsync("/api/embed/session", new { token = HostToken(kid, secret, scope, DateTime.UtcNow.AddHours(2)) })).StatusCode);

        // Rotar el secreto termina las sesiones abiertas.
        await JsonOf(await admin.PostAsync($"/api/embed/apps/{kid}/secret", null));
        // The session token opened earlier stops working once the app secret changes.
        Assert.Equal(HttpStatusCode.Unauthorized, (await emb.GetAsync("/api/auth/me")).StatusCode);
    }
}
