/*
 * Tests the audit trail and the change notices through the HTTP API of an in-process ApiApp host.
 * Each test builds a throwaway database, logs in, and registers the database as connection "demo".
 * It then makes row changes through /api/data and reads them back from /api/audit, from the CSV
 * export, or from a maildir filled by an SMTP server named in environment variables. The paid
 * features only turn on after StartTrialAsync, so tests check the free behaviour first and the
 * paid behaviour after the trial starts.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Mantenedores.Core.Audit;
using Microsoft.Extensions.DependencyInjection;
using static Mantenedores.Tests.Api.ApiApp;

namespace Mantenedores.Tests.Api;

/// <summary>La auditoría de los cambios (lista, volcado, ventana del plan y purga) y los avisos por correo.</summary>
public sealed class AuditNoticeTests
{
    /// <summary>
    /// SQL appended to the shared seed: a tag table and a pedido–tag link table with two tags. The
    /// link endpoint needs rows to write and the audit needs tag names to label ids with. Its
    /// foreign key needs the seed's pedido table to exist first.
    /// </summary>
    private const string Links = """
        CREATE TABLE etiqueta (id int PRIMARY KEY, nombre varchar(30) NOT NULL);
        CREATE TABLE pedido_etiqueta (pedido_id int NOT NULL, etiqueta_id int NOT NULL, PRIMARY KEY (pedido_id, etiqueta_id),
            FOREIGN KEY (pedido_id) REFERENCES pedido(id), FOREIGN KEY (etiqueta_id) REFERENCES etiqueta(id));
        INSERT INTO etiqueta VALUES (1, 'Urgente'), (2, 'Regalo');
        """;

    /// <summary>
    /// Runs once per engine, so change capture and labelling are checked against both providers.
    /// </summary>
    [Theory]
    [InlineData("Postgres")]
    [InlineData("MySql")]
    public async Task Each_change_is_audited_and_listed_and_exported_with_labels_without_hidden_columns(string engine)
    {
        // The seed and Links run as one script, and Links comes last because it references pedido.
        await using var db = await TestDatabase.CreateAsync(engine, TransferApiTests.Seed + Links);
        await using var app = new ApiApp();
        var client = await app.LoginAsync();
        await ApiApp.AddConnectionAsync(client, db);
        // Hides nota before any change is made, so every audit entry below is written with that
        // column already left out.
        var url = $"/api/data/demo/{db.Schema}/pedido";
        (await client.PutAsJsonAsync($"/api/meta/demo/overrides/{db.Schema}/pedido",
            new { columns = new { nota = new { hidden = true } } })).EnsureSuccessStatusCode();

        (await client.PostAsJsonAsync(url, new { id = 10, cliente_id = 2, total = 4 })).EnsureSuccessStatusCode();
        (await client.PutAsJsonAsync(url + "/row?id=10", new { total = 5 })).EnsureSuccessStatusCode();
        (await client.DeleteAsync(url + "/row?id=3")).EnsureSuccessStatusCode();
        (await client.PutAsJsonAsync(url + "/row/links/pedido_etiqueta?id=1", new[] { 1, 2 })).EnsureSuccessStatusCode();

        // The list comes back newest first, so the four changes appear in reverse order of how
        // they were made.
        var entries = (await client.GetFromJsonAsync<JsonElement>("/api/audit")).GetProperty("entries").EnumerateArray().ToList();
        Assert.Equal(["Links", "Delete", "Update", "Create"], entries.Select(e => e.GetProperty("operation").GetString()));
        // entries[3] is the create. Its labels map each foreign-key value to the referenced row's
        // display text, keyed first by column and then by the raw value, here cliente_id 2.
        Assert.Equal("Beto", entries[3].GetProperty("labels").GetProperty("cliente_id").GetProperty("2").GetString());
        // For a link change the labels are keyed by the link table name and then by each linked
        // tag id.
        Assert.Equal("Regalo", entries[0].GetProperty("labels").GetProperty("pedido_etiqueta").GetProperty("2").GetString());
        // La columna oculta no queda en el diario aunque la fila borrada la tenía.
        Assert.DoesNotContain("nota", entries[1].GetProperty("oldValues").GetString());

        // The filters combine: op keeps only updates and k.id matches the id part of the row key,
        // so only the edit of row 10 is left.
        var update = Assert.Single((await client.GetFromJsonAsync<JsonElement>("/api/audit?op=update&k.id=10")).GetProperty("entries").EnumerateArray());
        Assert.Equal("id=10", update.GetProperty("rowKey").GetString());
        // With pageSize=1, page 2 holds the second-newest entry (the delete), while total still
        // counts all four entries.
        var page = await client.GetFromJsonAsync<JsonElement>("/api/audit?pageSize=1&page=2");
        Assert.Equal(4, page.GetProperty("total").GetInt64());
        Assert.Equal("Delete", page.GetProperty("entries")[0].GetProperty("operation").GetString());

        // The export writes each label inline as "name (value)" and writes link sets as a
        // bracketed list.
        var csv = await client.GetAsync("/api/audit/export");
        Assert.Equal("text/csv; charset=utf-8", csv.Content.Headers.ContentType!.ToString());
        var text = await csv.Content.ReadAsStringAsync();
        Assert.Contains("cliente_id: Beto (2)", text);
        Assert.Contains("pedido_etiqueta: [Urgente (1), Regalo (2)]", text);
        // On the free plan the JSON format is refused with 403 even though CSV was just served.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/api/audit/export?format=json")).StatusCode);
    }

    [Fact]
    public async Task A_restricted_auditor_sees_only_the_columns_its_profile_lets_it_view()
    {
        // envio's foreign key points at sucursal.codigo, a unique column that is not the primary
        // key. Labelling that key therefore depends on seeing codigo.
        await using var db = await TestDatabase.CreateAsync("Postgres", TransferApiTests.Seed + """
            CREATE TABLE sucursal (id int PRIMARY KEY, nombre varchar(30), codigo varchar(5) UNIQUE);
            CREATE TABLE envio (id int PRIMARY KEY, sucursal_codigo varchar(5) REFERENCES sucursal(codigo));
            INSERT INTO sucursal VALUES (1, 'Centro', 'S1');
            """);
        // Adds a second configured user whose only role is mnt-auditor. The hash is built from the
        // shared test password, so LoginAsync("auditor") can sign in.
        await using var app = new ApiApp(new()
        {
            ["Auth:Users:1:Username"] = "auditor",
            ["Auth:Users:1:PasswordHash"] = Mantenedores.Api.Auth.PasswordHasher.Hash(ApiApp.Password),
            ["Auth:Users:1:Roles:0"] = "mnt-auditor",
        });
        var client = await app.LoginAsync();
        await ApiApp.AddConnectionAsync(client, db);
        // The trial starts before the profile PUT, so the profile is saved under the trial plan.
        // The profile lets auditors view pedido without total and view sucursal without codigo.
        await StartTrialAsync(client);
        (await client.PutAsJsonAsync("/api/security/profiles/auditores", new
        {
            name = "Auditores", roles = new[] { "mnt-auditor" },
            connections = new Dictionary<string, object>
            {
                ["demo"] = new { tables = new Dictionary<string, object>
                {
                    ["public.pedido"] = new { operations = new[] { "view" }, columns = new { total = new { operations = Array.Empty<string>() } } },
                    ["public.envio"] = new { operations = new[] { "view" } },
                    ["public.sucursal"] = new { operations = new[] { "view" }, columns = new { codigo = new { operations = Array.Empty<string>() } } },
                } },
            },
        })).EnsureSuccessStatusCode();
        // The admin makes every change. The edit touches only total, which the auditor cannot see.
        var url = $"/api/data/demo/{db.Schema}/pedido";
        (await client.PostAsJsonAsync(url, new { id = 10, cliente_id = 2, total = 4 })).EnsureSuccessStatusCode();
        (await client.PutAsJsonAsync(url + "/row?id=10", new { total = 5 })).EnsureSuccessStatusCode();
        (await client.PostAsJsonAsync($"/api/data/demo/{db.Schema}/envio", new { id = 1, sucursal_codigo = "S1" })).EnsureSuccessStatusCode();

        // La edición sólo cambió una columna que no ve: se omite; del alta se le quita esa columna.
        var auditor = await app.LoginAsync("auditor");
        // Only the create is listed: an update whose changed columns are all hidden from the
        // reader is dropped from the list.
        var entry = Assert.Single((await auditor.GetFromJsonAsync<JsonElement>("/api/audit?table=pedido")).GetProperty("entries").EnumerateArray());
        Assert.Equal("Create", entry.GetProperty("operation").GetString());
        // The auditor's copy of the new values omits total. nota stays as null because nothing
        // hides it in this database.
        Assert.Equal("""{"id":10,"cliente_id":2,"nota":null}""", entry.GetProperty("newValues").GetString());
        // La clave que apunta a una columna que no ve (sucursal.codigo) no se etiqueta; al administrador, sí.
        static async Task<string> EnvioLabels(HttpClient c) => (await c.GetFromJsonAsync<JsonElement>("/api/audit?table=envio"))
            .GetProperty("entries")[0].GetProperty("labels").GetRawText();
        // The admin sees envio's sucursal_codigo labelled with the branch name; the auditor, who
        // cannot view codigo, gets no label for it.
        Assert.Contains("Centro", await EnvioLabels(client));
        Assert.DoesNotContain("Centro", await EnvioLabels(auditor));
    }

    [Fact]
    public async Task The_list_keeps_to_the_plan_days_and_the_purge_drops_entries_past_retention()
    {
        // Both hosts share the same 30-day retention setting.
        var retention = new Dictionary<string, string?> { ["Audit:RetentionDays"] = "30" };
        await using var app = new ApiApp(retention);
        var client = await app.LoginAsync();
        // Two delete entries dated 10 and 100 days ago. Their row keys id=10 and id=100 tell them
        // apart in the lists.
        var old = new[] { 10, 100 }.Select(days => new AuditEntry
        {
            At = DateTimeOffset.UtcNow.AddDays(-days), User = "admin", Connection = "demo", Schema = "public",
            Table = "pedido", Operation = AuditOperation.Delete, RowKey = "id=" + days, OldValues = "{}",
        }).ToList();
        // Written straight to the store after the first host has already started, so the 100-day
        // entry is still stored when the lists below run.
        await app.Services.GetRequiredService<IAuditStore>().WriteAsync(old, default);

        // The free plan's window leaves out even the 10-day-old entry, so total is 0 although two
        // entries are stored.
        Assert.Equal(0, (await client.GetFromJsonAsync<JsonElement>("/api/audit")).GetProperty("total").GetInt64());
        await StartTrialAsync(client);
        // Under the trial both entries fall inside the plan's window, listed newest first.
        Assert.Equal(["id=100", "id=10"], await KeysAsync(client));

        // Otro arranque sobre la misma carpeta de datos purga al empezar lo que pasa de 30 días.
        await using var again = new ApiApp(new(retention) { ["Storage:DataDirectory"] = app.DataDirectory });
        // The second host uses the first host's data directory, so it sees the same stored entries
        // and the trial started above.
        var second = await again.LoginAsync();
        // The purge runs in the background after startup, so this polls up to 50 times, 100 ms
        // apart, until one entry is left.
        for (var i = 0; i < 50 && (await KeysAsync(second)).Count > 1; i++) await Task.Delay(100);
        // Only the 10-day entry survives, because 100 days is past the 30-day retention.
        Assert.Equal(["id=10"], await KeysAsync(second));

        // Returns the row keys of the current list page in the order the API gives them.
        static async Task<List<string?>> KeysAsync(HttpClient c)
            => (await c.GetFromJsonAsync<JsonElement>("/api/audit")).GetProperty("entries").EnumerateArray()
                .Select(e => e.GetProperty("rowKey").GetString()).ToList();
    }

    [Fact]
    public async Task A_saved_change_reaches_the_smtp_server_as_a_notice_once_the_plan_allows_it()
    {
        await using var db = await TestDatabase.CreateAsync("Postgres", TransferApiTests.Seed);
        // A unique recipient per run, so only this run's message matches in a maildir that other
        // runs may share.
        var to = $"avisos-{Guid.NewGuid():N}@example.test";
        // Notices are switched on in configuration, but the plan still decides whether they are
        // sent.
        await using var app = new ApiApp(new()
        {
            ["Notifications:Enabled"] = "true",
            ["Notifications:From"] = "mantenedores@example.test",
            ["Notifications:Smtp:Host"] = Environment.GetEnvironmentVariable("MNT_TEST_SMTP_HOST"),
            ["Notifications:Smtp:Port"] = Environment.GetEnvironmentVariable("MNT_TEST_SMTP_PORT"),
            ["Notifications:Smtp:EnableSsl"] = "false",
        });
        var client = await app.LoginAsync();
        await ApiApp.AddConnectionAsync(client, db);
        // Sets the table's notice rule: mail this recipient on create and update.
        var url = $"/api/data/demo/{db.Schema}/pedido";
        (await client.PutAsJsonAsync($"/api/meta/demo/overrides/{db.Schema}/pedido",
            new { notify = new { emails = new[] { to }, on = new[] { "create", "update" } } })).EnsureSuccessStatusCode();

        // En Gratis los avisos están apagados: este alta no manda correo.
        Assert.False((await client.GetFromJsonAsync<JsonElement>("/api/meta/notifications")).GetProperty("enabled").GetBoolean());
        (await client.PostAsJsonAsync(url, new { id = 10, cliente_id = 2, total = 4 })).EnsureSuccessStatusCode();
        // Starting the trial is what turns the notices on, as the next assertion checks.
        await StartTrialAsync(client);
        Assert.True((await client.GetFromJsonAsync<JsonElement>("/api/meta/notifications")).GetProperty("enabled").GetBoolean());
        // Un aviso que no se puede armar (la coma parte la dirección en dos) se descarta sin detener la cola.
        (await client.PutAsJsonAsync($"/api/meta/demo/overrides/{db.Schema}/pedido",
            new { notify = new { emails = new[] { "uno,dos@example.test" }, on = new[] { "create" } } })).EnsureSuccessStatusCode();
        (await client.PostAsJsonAsync(url, new { id = 11, cliente_id = 2, total = 1 })).EnsureSuccessStatusCode();
        (await client.PutAsJsonAsync($"/api/meta/demo/overrides/{db.Schema}/pedido",
            new { notify = new { emails = new[] { to }, on = new[] { "create", "update" } } })).EnsureSuccessStatusCode();
        (await client.PutAsJsonAsync(url + "/row?id=10", new { total = 5 })).EnsureSuccessStatusCode();

        // The SMTP server used by the tests stores delivered messages as files in the maildir's
        // new folder.
        var maildir = Path.Combine(Environment.GetEnvironmentVariable("MNT_TEST_MAILDIR")!, "new");
        List<string> mails = [];
        // Polls up to 100 times, 100 ms apart, for messages whose X-RcptTo header names this run's
        // recipient.
        for (var i = 0; i < 100 && mails.Count == 0; i++, await Task.Delay(100))
            mails = Directory.GetFiles(maildir).Select(File.ReadAllText).Where(m => m.Contains("X-RcptTo: " + to)).ToList();
        // Exactly one message. The free-plan create sent nothing, the broken address did not stop
        // the queue, and the create of id 11 went only to the broken address.
        var mail = Assert.Single(mails);
        Assert.Contains("From: mantenedores@example.test", mail);
        // A blank line separates the headers from the body, so parts[1] is the body.
        var parts = Regex.Split(mail, @"\r?\n\r?\n", RegexOptions.None);
        // The body is base64 split across lines, so whitespace is removed before decoding.
        var body = Encoding.UTF8.GetString(Convert.FromBase64String(Regex.Replace(parts[1], @"\s", "")));
        Assert.Contains("admin editó un registro de public.pedido", body);
        Assert.Contains("Registro: id=10", body);
        // total is shown with two decimals, old value first and new value after the arrow.
        Assert.Contains("total: 4.00 → 5.00", body);
    }
}
