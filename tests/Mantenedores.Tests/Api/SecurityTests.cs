/*
 * Tests authentication and authorization through the HTTP API: the login configuration and its
 * rate policy, permissions derived from roles, user seats in the free plan, profiles that hide
 * tables and columns, and access tokens. Each test builds its own ApiApp and logs in as the
 * configured admin. Pro features are reached by calling StartTrialAsync first, and the tests show
 * that they are refused before that call. WithToken creates a client that sends a fixed
 * Authorization header, which is how bearer and basic token authentication are exercised.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Mantenedores.Api.Auth;
using Mantenedores.Core.Security;
using Microsoft.Extensions.DependencyInjection;
using static Mantenedores.Tests.Api.ApiApp;

namespace Mantenedores.Tests.Api;

public sealed class SecurityTests
{
    /// <summary>
    /// A new client is made for each header, so the test's other clients keep their own
    /// authentication.
    /// </summary>
    private static HttpClient WithToken(ApiApp app, AuthenticationHeaderValue header)
    {
        var c = app.CreateClient();
        c.DefaultRequestHeaders.Authorization = header;
        return c;
    }

    [Fact]
    public async Task Auth_config_login_me_and_the_login_rate_policy()
    {
        // LoginPermits of 3 is used up by the admin's own login and then two failed attempts, so
        // even a correct password on the fourth try gets 429; failures count just like successes.
        await using var app = new ApiApp(new() { ["RateLimit:LoginPermits"] = "3" });
        var anon = app.CreateClient();
        var config = await anon.GetFromJsonAsync<JsonElement>("/api/auth/config");
        // Anonymous callers may read the auth configuration, and the default setup reports Local
        // mode.
        Assert.Equal("Local", config.GetProperty("mode").GetString());

        var admin = await app.LoginAsync();
        var me = await admin.GetFromJsonAsync<JsonElement>("/api/auth/me");
        Assert.Equal("admin", me.GetProperty("name").GetString());
        Assert.Equal(["admin"], me.GetProperty("roles").EnumerateArray().Select(r => r.GetString()));
        // The admin role yields every permission, in the order of Permissions.All, because
        // sequence equality also checks order.
        Assert.Equal(Permissions.All, me.GetProperty("permissions").EnumerateArray().Select(p => p.GetString()!));
        Assert.True(me.GetProperty("isAdmin").GetBoolean());
        Assert.Equal(HttpStatusCode.Unauthorized, (await anon.GetAsync("/api/auth/me")).StatusCode);

        // An unknown user and a wrong password both give 401, and both consume a login permit.
        var wrong = await anon.PostAsJsonAsync("/api/auth/login", new { username = "nadie", password = "x" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        wrong = await anon.PostAsJsonAsync("/api/auth/login", new { username = "admin", password = "x" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        // Cuarto intento en la ventana: la política «login» lo corta.
        var limited = await anon.PostAsJsonAsync("/api/auth/login", new { username = "admin", password = ApiApp.Password });
        Assert.Equal(HttpStatusCode.TooManyRequests, limited.StatusCode);
    }

    /// <summary>
    /// The mnt-auditor role is expected to carry ViewAudit with no mapping, while a custom role
    /// gets it through the Auth:Permissions mapping; either way the user ends up with exactly that
    /// one permission.
    /// </summary>
    [Theory]
    [InlineData("mnt-auditor", null)]
    [InlineData("revisores", "revisores")]
    public async Task Permissions_come_from_roles_and_their_absence_gives_403(string role, string? mapped)
    {
        var settings = new Dictionary<string, string?>
        {
            ["Auth:Users:1:Username"] = "eva",
            ["Auth:Users:1:PasswordHash"] = PasswordHasher.Hash("Clave-de-eva1"),
            ["Auth:Users:1:Roles:0"] = role,
        };
        if (mapped is not null) settings["Auth:Permissions:ViewAudit:0"] = mapped;
        await using var app = new ApiApp(settings);
        var eva = await app.LoginAsync("eva", "Clave-de-eva1");
        var me = await eva.GetFromJsonAsync<JsonElement>("/api/auth/me");
        Assert.Equal(["ViewAudit"], me.GetProperty("permissions").EnumerateArray().Select(p => p.GetString()));
        Assert.False(me.GetProperty("isAdmin").GetBoolean());
        // ViewAudit opens the audit endpoint, while security info, saving a connection and
        // notifications each need a permission this user lacks, so they answer 403 rather than
        // 401.
        Assert.Equal(HttpStatusCode.OK, (await eva.GetAsync("/api/audit")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await eva.GetAsync("/api/security/info")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await eva.PutAsJsonAsync("/api/connections/x", new { id = "x" })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await eva.GetAsync("/api/meta/notifications")).StatusCode);
    }

    [Fact]
    public void An_unknown_permission_key_stops_startup()
    {
        // An unknown permission key makes startup throw when CreateClient builds the host;
        // ToString is checked because the message may sit in an inner exception.
        using var app = new ApiApp(new() { ["Auth:Permissions:VerTodo:0"] = "x" });
        var ex = Assert.ThrowsAny<Exception>(() => app.CreateClient());
        Assert.Contains("Auth:Permissions:VerTodo no existe", ex.ToString());
    }

    [Fact]
    public async Task Users_are_stored_hashed_log_in_and_take_the_two_free_seats()
    {
        await using var app = new ApiApp();
        var admin = await app.LoginAsync();
        var info = await admin.GetFromJsonAsync<JsonElement>("/api/security/info");
        // With default settings the minimum password length is 8.
        Assert.Equal(8, info.GetProperty("minPasswordLength").GetInt32());

        // A five-letter password is below that minimum and gets 422.
        var res = await admin.PutAsJsonAsync("/api/security/users/ana", new { password = "corta" });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, res.StatusCode);
        // The username in the path is mixed-case and comes back lowercase, so names are stored
        // lowercased.
        res = await admin.PutAsJsonAsync("/api/security/users/Ana", new { displayName = "Ana", password = "Clave-de-ana1" });
        Assert.Equal("ana", (await JsonOf(res)).GetProperty("username").GetString());
        var stored = await app.Services.GetRequiredService<ISecurityStore>().GetUserAsync("ana", default);
        // The stored value is a pbkdf2$-prefixed hash, never the plain password.
        Assert.StartsWith("pbkdf2$", stored!.PasswordHash);
        var users = await admin.GetFromJsonAsync<JsonElement>("/api/security/users");
        // Users from configuration report source config, and users saved through the API report
        // local.
        Assert.Equal(["admin:config", "ana:local"],
            users.EnumerateArray().Select(u => u.GetProperty("username").GetString() + ":" + u.GetProperty("source").GetString()));

        var ana = await app.LoginAsync("ana", "Clave-de-ana1");
        Assert.Equal("ana", (await ana.GetFromJsonAsync<JsonElement>("/api/auth/me")).GetProperty("name").GetString());
        // A local user without the admin role can log in but cannot list users.
        Assert.Equal(HttpStatusCode.Forbidden, (await ana.GetAsync("/api/security/users")).StatusCode);

        // Gratis: 2 puestos (admin y ana); el tercero activo no entra, uno inactivo sí.
        res = await admin.PutAsJsonAsync("/api/security/users/beto", new { password = "Clave-de-beto1" });
        // The admin and the new user already fill the free plan's two seats, so a third active
        // user is refused with 403 and a message naming the limit.
        Assert.Equal(HttpStatusCode.Forbidden, res.StatusCode);
        Assert.Contains("permite 2 usuarios", await res.Content.ReadAsStringAsync());
        // Saving the same user as inactive succeeds because inactive users take no seat.
        await JsonOf(await admin.PutAsJsonAsync("/api/security/users/beto", new { password = "Clave-de-beto1", active = false }));
        // An inactive user cannot log in even with the correct password.
        Assert.Equal(HttpStatusCode.Unauthorized,
            (await app.CreateClient().PostAsJsonAsync("/api/auth/login", new { username = "beto", password = "Clave-de-beto1" })).StatusCode);

        // Deleting twice gives 204 and then 404, and the deleted user's open session stops working
        // at once.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync("/api/security/users/ana")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync("/api/security/users/ana")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await ana.GetAsync("/api/auth/me")).StatusCode);
        // The deletion freed a seat, so the inactive user can now be activated within the two-seat
        // limit.
        await JsonOf(await admin.PutAsJsonAsync("/api/security/users/beto", new { active = true }));
    }

    [Theory]
    [InlineData("Postgres")]
    [InlineData("MySql")]
    public async Task A_profile_hides_a_table_from_its_user(string engine)
    {
        // The same DDL runs on both engines and creates one table to keep visible and one to hide,
        // each with a row.
        await using var db = await TestDatabase.CreateAsync(engine,
            "CREATE TABLE clientes (id INT PRIMARY KEY, nombre VARCHAR(40)); " +
            "CREATE TABLE sueldos (id INT PRIMARY KEY, monto INT); " +
            "INSERT INTO clientes VALUES (1, 'Uno'); INSERT INTO sueldos VALUES (1, 100);");
        await using var app = new ApiApp();
        var admin = await app.LoginAsync();
        await ApiApp.AddConnectionAsync(admin, db);
        await JsonOf(await admin.PutAsJsonAsync("/api/security/users/ana", new { password = "Clave-de-ana1" }));
        // The profile grants View on the connection, hides the sueldos table with an empty
        // operation list, and on clientes allows view but hides the nombre column; both casings of
        // the operation name are accepted.
        var profile = new
        {
            name = "Ventas", users = new[] { "ana" },
            connections = new Dictionary<string, object>
            {
                ["demo"] = new
                {
                    operations = new[] { "View" },
                    tables = new Dictionary<string, object>
                    {
                        [$"{db.Schema}.sueldos"] = new { operations = Array.Empty<string>() },
                        [$"{db.Schema}.clientes"] = new { operations = new[] { "view" }, columns = new { nombre = new { operations = Array.Empty<string>() } } },
                    },
                },
            },
        };
        // Perfiles es Pro: en Gratis se niega; con la prueba, se guarda.
        Assert.Equal(HttpStatusCode.Forbidden, (await admin.PutAsJsonAsync("/api/security/profiles/ventas", profile)).StatusCode);
        // Starting the trial unlocks Pro, so the same profile that was refused a moment ago is now
        // saved.
        await StartTrialAsync(admin);
        await JsonOf(await admin.PutAsJsonAsync("/api/security/profiles/ventas", profile));
        // The profile's id comes from the path segment.
        Assert.Equal("ventas", (await admin.GetFromJsonAsync<JsonElement>("/api/security/profiles"))[0].GetProperty("id").GetString());

        // El orden por omisión de la tabla usa la columna que ana no ve: su listado abre igual.
        await JsonOf(await admin.PutAsJsonAsync($"/api/meta/demo/overrides/{db.Schema}/clientes", new { defaultSort = "-nombre" }));
        var ana = await app.LoginAsync("ana", "Clave-de-ana1");
        var tables = await ana.GetFromJsonAsync<JsonElement>("/api/meta/demo/tables");
        // The profiled user sees only the allowed table listed.
        Assert.Equal(["clientes"], tables.GetProperty("tables").EnumerateArray().Select(t => t.GetProperty("name").GetString()));
        var rows = await ana.GetStringAsync($"/api/data/demo/{db.Schema}/clientes");
        // The hidden nombre value is missing from that user's rows, while the admin, who has no
        // profile, still sees it.
        Assert.DoesNotContain("Uno", rows);
        Assert.Contains("Uno", await admin.GetStringAsync($"/api/data/demo/{db.Schema}/clientes"));
        // Inserting is refused with 403 because the profile grants only view on this table.
        Assert.Equal(HttpStatusCode.Forbidden, (await ana.PostAsJsonAsync($"/api/data/demo/{db.Schema}/clientes", new { id = 2 })).StatusCode);
        // Una tabla oculta no existe para el usuario.
        Assert.Equal(HttpStatusCode.NotFound, (await ana.GetAsync($"/api/data/demo/{db.Schema}/sueldos")).StatusCode);
        var all = await admin.GetFromJsonAsync<JsonElement>("/api/meta/demo/tables");
        // The admin is unaffected by the profile, so both tables stay listed for it.
        Assert.Equal(2, all.GetProperty("tables").GetArrayLength());

        // After the profile is deleted, the same session of its user sees both tables again on the
        // next request.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync("/api/security/profiles/ventas")).StatusCode);
        tables = await ana.GetFromJsonAsync<JsonElement>("/api/meta/demo/tables");
        Assert.Equal(2, tables.GetProperty("tables").GetArrayLength());
    }

    [Fact]
    public async Task Access_tokens_are_Pro_and_authenticate_their_owner_until_deleted_or_expired()
    {
        await using var app = new ApiApp();
        var admin = await app.LoginAsync();
        // MCP token support is reported as disabled with default settings.
        Assert.False((await admin.GetFromJsonAsync<JsonElement>("/api/tokens/mcp")).GetProperty("enabled").GetBoolean());
        // Creating a token before the trial gives 403, and a lifetime of 0 days is rejected with
        // 422.
        Assert.Equal(HttpStatusCode.Forbidden, (await admin.PostAsJsonAsync("/api/tokens", new { name = "bi" })).StatusCode);
        await StartTrialAsync(admin);
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await admin.PostAsJsonAsync("/api/tokens", new { name = "bi", days = 0 })).StatusCode);
        var created = await JsonOf(await admin.PostAsJsonAsync("/api/tokens", new { name = "bi", days = 30 }));
        var secret = created.GetProperty("secret").GetString()!;
        var id = created.GetProperty("token").GetProperty("id").GetString();
        // The secret is returned only in the creation response and starts with mnt_; the listing
        // shows the token id but never the secret.
        Assert.StartsWith("mnt_", secret);
        var listed = await admin.GetStringAsync("/api/tokens");
        Assert.Contains(id!, listed);
        Assert.DoesNotContain(secret, listed);

        // A bearer token authenticates as its owner and carries the owner's admin status.
        var bearer = WithToken(app, new("Bearer", secret));
        var me = await bearer.GetFromJsonAsync<JsonElement>("/api/auth/me");
        Assert.Equal("admin", me.GetProperty("name").GetString());
        Assert.True(me.GetProperty("isAdmin").GetBoolean());
        // Con token no se administran tokens.
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await bearer.GetAsync("/api/tokens")).StatusCode);
        // With Basic, any user name works and the secret is sent as the password, yet the request
        // still resolves to the token's owner.
        var basic = WithToken(app, new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("cualquiera:" + secret))));
        Assert.Equal("admin", (await basic.GetFromJsonAsync<JsonElement>("/api/auth/me")).GetProperty("name").GetString());
        // A secret with one extra character fails, so the whole secret must match, not only its
        // prefix.
        var wrong = WithToken(app, new("Bearer", secret + "x"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await wrong.GetAsync("/api/auth/me")).StatusCode);

        // Deleting the token revokes it at once for the bearer client that already used it.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/tokens/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await bearer.GetAsync("/api/auth/me")).StatusCode);

        // Vencido: se guarda directo con una fecha pasada.
        var old = AccessToken.NewSecret();
        // The token is saved straight into the store with the secret's first 10 characters as
        // prefix, its HashOf value and an expiry one day in the past, so its rejection can only
        // come from expiry.
        await app.Services.GetRequiredService<IAccessTokenStore>().SaveAsync(new AccessToken
        {
            Id = "viejo", Name = "viejo", Owner = "admin", Prefix = old[..10], Hash = AccessToken.HashOf(old),
            CreatedAt = DateTimeOffset.UtcNow.AddDays(-2), ExpiresAt = DateTimeOffset.UtcNow.AddDays(-1),
        }, default);
        Assert.Equal(HttpStatusCode.Unauthorized, (await WithToken(app, new("Bearer", old)).GetAsync("/api/auth/me")).StatusCode);
    }

    [Fact]
    public async Task A_deactivated_local_user_loses_session_and_tokens()
    {
        await using var app = new ApiApp();
        var admin = await app.LoginAsync();
        // The trial is started so that the new local user can create an access token.
        await StartTrialAsync(admin);
        await JsonOf(await admin.PutAsJsonAsync("/api/security/users/ana", new { password = "Clave-de-ana1" }));
        var ana = await app.LoginAsync("ana", "Clave-de-ana1");
        var secret = (await JsonOf(await ana.PostAsJsonAsync("/api/tokens", new { name = "excel" }))).GetProperty("secret").GetString()!;
        var token = WithToken(app, new("Bearer", secret));
        Assert.Equal(HttpStatusCode.OK, (await token.GetAsync("/api/auth/me")).StatusCode);

        // Deactivating the user makes both its token and its open login session fail with 401,
        // even though neither was deleted.
        await JsonOf(await admin.PutAsJsonAsync("/api/security/users/ana", new { active = false }));
        Assert.Equal(HttpStatusCode.Unauthorized, (await token.GetAsync("/api/auth/me")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await ana.GetAsync("/api/auth/me")).StatusCode);
    }
}
