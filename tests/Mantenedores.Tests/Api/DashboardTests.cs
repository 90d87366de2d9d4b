/*
 * Tests dashboards through the HTTP API. It covers create, read, change and delete, widget results
 * on both engines, the free-plan limits, sharing through security profiles, and anonymous public
 * links. Seed gives four sales over two months with known amounts, regions and points, so each
 * widget has a known answer. Widget builds a widget definition against connection "demo", and
 * RowsAsync posts an optional date range to a data endpoint and returns its rows. Both helpers are
 * internal so other test classes can reuse them.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Mantenedores.Core.Dashboards;
using Microsoft.Extensions.DependencyInjection;
using static Mantenedores.Tests.Api.ApiApp;

namespace Mantenedores.Tests.Api;

/// <summary>
/// Each test starts its own host, and most also create their own seeded database, so dashboards and
/// profiles never carry over between tests.
/// </summary>
public sealed class DashboardTests
{
    /// <summary>Vendedores y ventas: cuatro ventas en dos meses, con región y un punto.</summary>
    internal const string Seed =
        "CREATE TABLE vendedores (id INT PRIMARY KEY, nombre VARCHAR(40)); " +
        "CREATE TABLE ventas (id INT PRIMARY KEY, vendedor_id INT, fecha DATE, monto INT, region VARCHAR(10), lugar POINT, " +
        "FOREIGN KEY (vendedor_id) REFERENCES vendedores(id)); " +
        "INSERT INTO vendedores VALUES (1, 'Ana'), (2, 'Beto'); " +
        "INSERT INTO ventas VALUES (1, 1, '2024-01-05', 10, 'norte', point(-70.66, -33.45)), (2, 1, '2024-01-20', 30, 'sur', point(-70.66, -33.45)), " +
        "(3, 2, '2024-02-03', 5, 'norte', point(-71.6, -33.04)), (4, 2, '2024-02-10', 15, 'norte', point(-70.66, -33.45));";

    /// <summary>
    /// Uses the id as the title and always targets connection "demo", the connection registered by
    /// the tests below.
    /// </summary>
    internal static object Widget(TestDatabase db, string id, string type, object query, string table = "ventas") =>
        new { id, title = id, type, connection = "demo", schema = db.Schema, table, query };

    /// <summary>
    /// With no range it posts an empty object, so the widget is computed over all rows.
    /// </summary>
    internal static async Task<JsonElement> RowsAsync(HttpClient c, string path, object? range = null) =>
        (await JsonOf(await c.PostAsJsonAsync(path, range ?? new { }))).GetProperty("rows");

    [Theory]
    [InlineData("Postgres")]
    [InlineData("MySql")]
    public async Task Dashboards_are_created_read_changed_and_deleted_and_their_widgets_compute(string engine)
    {
        await using var db = await TestDatabase.CreateAsync(engine, Seed);
        await using var app = new ApiApp();
        var admin = await app.LoginAsync();
        await ApiApp.AddConnectionAsync(admin, db);

        var list = await admin.GetFromJsonAsync<JsonElement>("/api/dashboards");
        // On the free plan: no dashboards yet, a limit of 1 dashboard, and 6 widgets per
        // dashboard.
        Assert.Equal((0, 1, 6), (list.GetProperty("items").GetArrayLength(), list.GetProperty("limit").GetInt32(), list.GetProperty("widgetLimit").GetInt32()));
        object[] widgets =
        [
            Widget(db, "n", "Number", new { function = "Count" }),
            Widget(db, "b", "Bar", new { function = "Sum", column = "monto", groupBy = new[] { new { column = "vendedor_id" } } }),
            Widget(db, "l", "Line", new { function = "Count", dateColumn = "fecha", groupBy = new[] { new { column = "fecha", bucket = "Month" } } }),
            Widget(db, "p", "Pivot", new { function = "Max", column = "monto", groupBy = new[] { new { column = "region" }, new { column = "vendedor_id" } } }),
            Widget(db, "m", "Map", new { function = "Count", groupBy = new[] { new { column = "lugar", format = "point" } }, order = "ValueDesc" }),
            Widget(db, "a", "Top", new { function = "Avg", column = "monto", groupBy = new[] { new { column = "region" } }, order = "ValueDesc" }),
        ];
        // The name is trimmed when saved.
        var created = await JsonOf(await admin.PostAsJsonAsync("/api/dashboards", new { name = " Ventas ", widgets, shares = Array.Empty<object>() }));
        var id = created.GetProperty("dashboard").GetProperty("id").GetString()!;
        Assert.Equal("Ventas", created.GetProperty("dashboard").GetProperty("name").GetString());
        var data = $"/api/dashboards/{id}/widgets";

        // Count over the four seeded sales gives 4.
        Assert.Equal(4, (await RowsAsync(admin, $"{data}/n/data"))[0].GetProperty("value").GetInt32());
        // La clave foránea sale con el nombre del vendedor.
        Assert.Equal(["Ana:40", "Beto:20"], (await RowsAsync(admin, $"{data}/b/data")).EnumerateArray()
            .Select(r => $"{r.GetProperty("label").GetString()}:{r.GetProperty("value").GetDecimal():0}"));
        // Monthly buckets on fecha: January and February give two rows.
        Assert.Equal(2, (await RowsAsync(admin, $"{data}/l/data")).GetArrayLength());
        // The range from February 1 to March 1 keeps only the February bucket.
        Assert.Equal(1, (await RowsAsync(admin, $"{data}/l/data", new { from = "2024-02-01", to = "2024-03-01" })).GetArrayLength());
        // Max of monto by region and seller: north gives 10 for seller 1 and max(5, 15) = 15 for
        // seller 2, south gives 30.
        var pivot = await RowsAsync(admin, $"{data}/p/data");
        Assert.Equal(["norte/Ana:10", "norte/Beto:15", "sur/Ana:30"], pivot.EnumerateArray()
            .Select(r => $"{r.GetProperty("key").GetString()}/{r.GetProperty("label2").GetString()}:{r.GetProperty("value").GetInt32()}"));
        // El punto llega como el texto del motor, con la longitud y la latitud.
        var map = await RowsAsync(admin, $"{data}/m/data");
        // Three sales share one point and one sale has another, so there are two rows. ValueDesc
        // puts the group of 3 first.
        Assert.Equal(2, map.GetArrayLength());
        Assert.Contains("-33.45", map[0].GetProperty("key").GetString());
        Assert.Equal(3, map[0].GetProperty("value").GetInt32());
        // Average by region: north is (10 + 5 + 15) / 3 = 10 and south is 30, so south comes first
        // under ValueDesc.
        Assert.Equal("sur", (await RowsAsync(admin, $"{data}/a/data"))[0].GetProperty("key").GetString());
        // An unknown widget id gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsJsonAsync($"{data}/x/data", new { })).StatusCode);

        // All six widgets were stored.
        Assert.Equal(6, (await admin.GetFromJsonAsync<JsonElement>($"/api/dashboards/{id}")).GetProperty("dashboard").GetProperty("widgets").GetArrayLength());
        // Gratis: 6 tarjetas por dashboard y un solo dashboard.
        var seven = widgets.Append(Widget(db, "z", "Number", new { function = "Count" })).ToArray();
        // A seventh widget is over the free limit of six, so the update is refused.
        Assert.Equal(HttpStatusCode.Forbidden, (await admin.PutAsJsonAsync($"/api/dashboards/{id}", new { name = "Ventas", widgets = seven })).StatusCode);
        // A second dashboard is over the free limit of one.
        Assert.Equal(HttpStatusCode.Forbidden, (await admin.PostAsJsonAsync("/api/dashboards", new { name = "Otro", widgets = Array.Empty<object>() })).StatusCode);
        // widgets[..1] keeps only the count widget, and the response echoes the stored list.
        var changed = await JsonOf(await admin.PutAsJsonAsync($"/api/dashboards/{id}", new { name = "Ventas 2024", widgets = widgets[..1] }));
        Assert.Equal(1, changed.GetProperty("dashboard").GetProperty("widgets").GetArrayLength());

        // Vista previa: una tarjeta sin guardar; la que no casa con su tipo se rechaza con su campo.
        var preview = await JsonOf(await admin.PostAsJsonAsync("/api/dashboards/preview",
            new { widget = Widget(db, "", "Number", new { function = "Min", column = "monto" }) }));
        // Preview computes an unsaved widget: the minimum monto is 5.
        Assert.Equal(5, preview.GetProperty("rows")[0].GetProperty("value").GetInt32());
        var bad = await admin.PostAsJsonAsync("/api/dashboards/preview",
            new { widget = Widget(db, "", "Map", new { function = "Count", groupBy = new[] { new { column = "region" } } }) });
        // A map needs a point column; grouping by the text column region is refused with 422, and
        // the message names latitude.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, bad.StatusCode);
        Assert.Contains("latitud", await bad.Content.ReadAsStringAsync());
        bad = await admin.PostAsJsonAsync("/api/dashboards/preview",
            new { widget = Widget(db, "", "Bar", new { function = "Sum", column = "region", groupBy = new[] { new { column = "vendedor_id" } } }) });
        // Summing a text column is refused the same way.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, bad.StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/dashboards/profiles")).StatusCode);
        // Delete returns 204, and the dashboard is then 404.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/dashboards/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/dashboards/{id}")).StatusCode);
    }

    [Fact]
    public async Task Past_the_free_quota_the_newer_dashboards_stay_locked_but_can_be_deleted()
    {
        await using var app = new ApiApp();
        var admin = await app.LoginAsync();
        var store = app.Services.GetRequiredService<IDashboardStore>();
        // Stores two dashboards directly, one more than the free plan allows, with creation dates
        // two days and one day ago.
        foreach (var (id, at) in new[] { ("viejo", -2), ("nuevo", -1) })
            await store.SaveAsync(new Dashboard { Id = id, Name = id, Owner = "admin", CreatedAt = DateTimeOffset.UtcNow.AddDays(at) }, default);

        var items = (await admin.GetFromJsonAsync<JsonElement>("/api/dashboards")).GetProperty("items");
        // The oldest stays usable and the newer one is marked locked.
        Assert.Equal(["viejo:False", "nuevo:True"], items.EnumerateArray().Select(i => $"{i.GetProperty("id")}:{i.GetProperty("locked")}"));
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/dashboards/viejo")).StatusCode);
        // A locked dashboard cannot be read or changed, though it can still be deleted.
        Assert.Equal(HttpStatusCode.Forbidden, (await admin.GetAsync("/api/dashboards/nuevo")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await admin.PutAsJsonAsync("/api/dashboards/nuevo", new { name = "x", widgets = Array.Empty<object>() })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync("/api/dashboards/nuevo")).StatusCode);
    }

    [Fact]
    public async Task Sharing_with_profiles_gives_view_or_edit_and_only_the_owner_or_an_admin_publishes()
    {
        await using var db = await TestDatabase.CreateAsync("Postgres", Seed);
        await using var app = new ApiApp();
        var admin = await app.LoginAsync();
        await ApiApp.AddConnectionAsync(admin, db);
        await StartTrialAsync(admin);
        // Each user gets a password and a profile. The view user can only view dashboards, the
        // update user can also update them, and both may view connection demo so widgets can be
        // computed.
        foreach (var (user, profile, ops) in new[] { ("ana", "lectores", new[] { "view" }), ("beto", "editores", new[] { "view", "update" }) })
        {
            await JsonOf(await admin.PutAsJsonAsync($"/api/security/users/{user}", new { password = "Clave-de-" + user + "1" }));
            await JsonOf(await admin.PutAsJsonAsync($"/api/security/profiles/{profile}", new
            {
                name = profile, users = new[] { user }, dashboards = ops,
                connections = new Dictionary<string, object> { ["demo"] = new { operations = new[] { "View" } } },
            }));
        }
        // Only the admin may list the profiles, which come back sorted by id.
        Assert.Equal(["editores", "lectores"], (await admin.GetFromJsonAsync<JsonElement>("/api/dashboards/profiles"))
            .EnumerateArray().Select(p => p.GetProperty("id").GetString()));
        // The first profile can view the dashboard and the second can also edit it.
        var shares = new object[] { new { profile = "lectores" }, new { profile = "editores", canEdit = true } };
        var widgets = new[] { Widget(db, "n", "Number", new { function = "Count" }) };
        var id = (await JsonOf(await admin.PostAsJsonAsync("/api/dashboards", new { name = "Ventas", widgets, shares })))
            .GetProperty("dashboard").GetProperty("id").GetString();
        // A second dashboard shared with nobody.
        var hidden = (await JsonOf(await admin.PostAsJsonAsync("/api/dashboards", new { name = "Privado", widgets })))
            .GetProperty("dashboard").GetProperty("id").GetString();

        var ana = await app.LoginAsync("ana", "Clave-de-ana1");
        // The viewer lists only the shared dashboard, and canEdit is false.
        var item = (await ana.GetFromJsonAsync<JsonElement>("/api/dashboards")).GetProperty("items").EnumerateArray().Single();
        Assert.Equal((id, false), (item.GetProperty("id").GetString(), item.GetProperty("canEdit").GetBoolean()));
        // A shared viewer can compute widgets through the viewer's own connection rights.
        Assert.Equal(4, (await RowsAsync(ana, $"/api/dashboards/{id}/widgets/n/data"))[0].GetProperty("value").GetInt32());
        // An unshared dashboard returns 404, the same as one that does not exist.
        Assert.Equal(HttpStatusCode.NotFound, (await ana.GetAsync($"/api/dashboards/{hidden}")).StatusCode);
        // The viewer can neither edit, create, nor list profiles.
        Assert.Equal(HttpStatusCode.Forbidden, (await ana.PutAsJsonAsync($"/api/dashboards/{id}", new { name = "x", widgets })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await ana.PostAsJsonAsync("/api/dashboards", new { name = "x", widgets })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await ana.GetAsync("/api/dashboards/profiles")).StatusCode);

        // Quien edita por un perfil cambia el dashboard pero no con quién se comparte, ni lo borra ni lo publica.
        var beto = await app.LoginAsync("beto", "Clave-de-beto1");
        // The editor sends an empty share list, but the two existing shares are kept.
        var edited = await JsonOf(await beto.PutAsJsonAsync($"/api/dashboards/{id}", new { name = "Ventas B", widgets, shares = Array.Empty<object>() }));
        Assert.Equal(2, edited.GetProperty("dashboard").GetProperty("shares").GetArrayLength());
        // The editor is recorded as the last person to update the dashboard.
        Assert.Equal("beto", edited.GetProperty("dashboard").GetProperty("updatedBy").GetString());
        Assert.Equal(HttpStatusCode.Forbidden, (await beto.DeleteAsync($"/api/dashboards/{id}")).StatusCode);
        // Public dashboards are switched on first, so the 403 that follows depends on who
        // publishes.
        await JsonOf(await admin.PutAsJsonAsync("/api/embed/settings", new { publicDashboards = true }));
        Assert.Equal(HttpStatusCode.Forbidden, (await beto.PostAsync($"/api/dashboards/{id}/public", null)).StatusCode);
        // The admin can publish someone else's dashboard.
        Assert.True((await JsonOf(await admin.PostAsync($"/api/dashboards/{id}/public", null))).GetProperty("isPublic").GetBoolean());
    }

    [Fact]
    public async Task A_public_dashboard_answers_anonymously_until_unpublished_or_its_owner_is_deactivated()
    {
        await using var db = await TestDatabase.CreateAsync("MySql", Seed);
        await using var app = new ApiApp();
        var admin = await app.LoginAsync();
        await ApiApp.AddConnectionAsync(admin, db);
        // Turning on public dashboards is refused on the free plan.
        Assert.Equal(HttpStatusCode.Forbidden, (await admin.PutAsJsonAsync("/api/embed/settings", new { publicDashboards = true })).StatusCode);
        await StartTrialAsync(admin);
        await JsonOf(await admin.PutAsJsonAsync("/api/security/users/ana", new { password = "Clave-de-ana1" }));
        var ana = await app.LoginAsync("ana", "Clave-de-ana1");
        var id = (await JsonOf(await ana.PostAsJsonAsync("/api/dashboards",
                new { name = "Ventas", widgets = new[] { Widget(db, "n", "Number", new { function = "Count" }) } })))
            .GetProperty("dashboard").GetProperty("id").GetString();
        // Con los dashboards públicos apagados no se publica.
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await ana.PostAsync($"/api/dashboards/{id}/public", null)).StatusCode);
        // Public dashboards start out switched off, so the publish request just above returned
        // 405.
        Assert.False((await ana.GetFromJsonAsync<JsonElement>("/api/embed/settings")).GetProperty("publicDashboards").GetBoolean());
        await JsonOf(await admin.PutAsJsonAsync("/api/embed/settings", new { publicDashboards = true }));
        // Publishing returns the token that the anonymous URLs use.
        var token = (await JsonOf(await ana.PostAsync($"/api/dashboards/{id}/public", null)))
            .GetProperty("dashboard").GetProperty("public").GetProperty("token").GetString();

        // A client with no session cookie, so these requests are anonymous.
        var anon = app.CreateClient();
        Assert.Equal("Ventas", (await anon.GetFromJsonAsync<JsonElement>($"/api/public/dashboards/{token}")).GetProperty("name").GetString());
        Assert.Equal(4, (await RowsAsync(anon, $"/api/public/dashboards/{token}/widgets/n/data"))[0].GetProperty("value").GetInt32());
        // A token with one extra character is not found.
        Assert.Equal(HttpStatusCode.NotFound, (await anon.GetAsync($"/api/public/dashboards/{token}x")).StatusCode);

        // While the owner is inactive, the public link returns 404; reactivating the owner brings
        // it back.
        await JsonOf(await admin.PutAsJsonAsync("/api/security/users/ana", new { active = false }));
        Assert.Equal(HttpStatusCode.NotFound, (await anon.GetAsync($"/api/public/dashboards/{token}")).StatusCode);
        await JsonOf(await admin.PutAsJsonAsync("/api/security/users/ana", new { active = true }));
        Assert.Equal(HttpStatusCode.OK, (await anon.GetAsync($"/api/public/dashboards/{token}")).StatusCode);
        // Switching public dashboards off hides the link even though the dashboard is still
        // published.
        await JsonOf(await admin.PutAsJsonAsync("/api/embed/settings", new { publicDashboards = false }));
        Assert.Equal(HttpStatusCode.NotFound, (await anon.GetAsync($"/api/public/dashboards/{token}")).StatusCode);
        await JsonOf(await admin.PutAsJsonAsync("/api/embed/settings", new { publicDashboards = true }));
        // Signs the owner in again after the deactivation, then unpublishes.
        ana = await app.LoginAsync("ana", "Clave-de-ana1");
        Assert.False((await JsonOf(await ana.DeleteAsync($"/api/dashboards/{id}/public"))).GetProperty("isPublic").GetBoolean());
        // Once unpublished, the old token stays 404 even with public dashboards on.
        Assert.Equal(HttpStatusCode.NotFound, (await anon.GetAsync($"/api/public/dashboards/{token}")).StatusCode);
    }
}
