/*
 * Tests for licensing: the license HTTP routes on a fresh app, the Free-plan choice of tables when
 * a connection holds more than allowed, and the license command-line tool, run both in process and
 * through the built program. UntrustedKey runs keygen and then issue in a temporary folder,
 * producing a well-formed Pro key signed by a pair the program does not trust, so the signature
 * check can be exercised. Temporary folders are removed in finally blocks even when an assertion
 * fails.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Mantenedores.Api.Infrastructure;
using Mantenedores.Api.Licensing;
using Mantenedores.Core.Licensing;
using static Mantenedores.Tests.Api.ApiApp;

namespace Mantenedores.Tests.Api;

public sealed class LicenseTests
{
    /// <summary>Un par propio (que el programa no confía) y una clave Pro firmada con él.</summary>
    private static string UntrustedKey(string dir)
    {
        // keygen must succeed in the new empty folder. Both writers are discarded.
        Assert.Equal(0, LicenseCli.Run(["keygen", dir], TextWriter.Null, TextWriter.Null));
        var output = new StringWriter();
        // issue writes only the key to standard output, so the trimmed output is exactly the key.
        Assert.Equal(0, LicenseCli.Run(["issue", "--key", Path.Combine(dir, "velnebex-licencias-privada.pem"),
            "--org", "Acme", "--plan", "pro", "--users", "5", "--days", "30"], output, TextWriter.Null));
        return output.ToString().Trim();
    }

    [Fact]
    public async Task License_routes_show_the_plan_refuse_an_untrusted_key_and_start_the_trial_once()
    {
        await using var app = new ApiApp();
        var admin = await app.LoginAsync();
        // A fresh app has no key: Free plan, source none, a limit of 2 users with the logged-in
        // admin already counted, no profiles, and the trial still available.
        var plan = await admin.GetFromJsonAsync<JsonElement>("/api/license");
        Assert.Equal("Free", plan.GetProperty("plan").GetString());
        Assert.Equal("none", plan.GetProperty("source").GetString());
        Assert.Equal(2, plan.GetProperty("limits").GetProperty("users").GetInt32());
        Assert.Equal(1, plan.GetProperty("usage").GetProperty("users").GetInt32());
        Assert.False(plan.GetProperty("features").GetProperty("profiles").GetBoolean());
        Assert.True(plan.GetProperty("trialAvailable").GetBoolean());

        // Text that lacks the key format is refused before any signature check.
        var res = await admin.PutAsJsonAsync("/api/license", new { key = "cualquier cosa" });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, res.StatusCode);
        Assert.Contains("no tiene el formato", await res.Content.ReadAsStringAsync());
        var dir = Directory.CreateTempSubdirectory("mnt-llaves-").FullName;
        try
        {
            // A key that is well formed but signed by an unknown pair fails on its signature.
            res = await admin.PutAsJsonAsync("/api/license", new { key = UntrustedKey(dir) });
            Assert.Equal(HttpStatusCode.UnprocessableEntity, res.StatusCode);
            Assert.Contains("la firma no es válida", await res.Content.ReadAsStringAsync());
        }
        finally { Directory.Delete(dir, true); }
        // Removing the license answers with the resulting plan, whose source is none.
        Assert.Equal("none", (await JsonOf(await admin.DeleteAsync("/api/license"))).GetProperty("source").GetString());

        // The trial switches to Pro with source trial, enables ai and uses up the trial offer.
        plan = await JsonOf(await admin.PostAsync("/api/license/trial", null));
        Assert.Equal("Pro", plan.GetProperty("plan").GetString());
        Assert.Equal("trial", plan.GetProperty("source").GetString());
        Assert.True(plan.GetProperty("features").GetProperty("ai").GetBoolean());
        Assert.False(plan.GetProperty("trialAvailable").GetBoolean());
        var ends = plan.GetProperty("trialEndsAt").GetDateTimeOffset();
        // The trial ends thirty days out. The lower bound of 29.9 days leaves room for the time
        // spent between the server's clock reading and this one.
        Assert.InRange(ends - DateTimeOffset.UtcNow, TimeSpan.FromDays(29.9), TimeSpan.FromDays(30));
        // A second trial request is refused with 422.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await admin.PostAsync("/api/license/trial", null)).StatusCode);
    }

    [Theory]
    [InlineData("Postgres")]
    [InlineData("MySql")]
    public async Task Free_plan_chooses_15_of_more_tables(string engine)
    {
        // Sixteen tables, t01 through t16, one more than the Free limit of 15. Zero padding keeps
        // the names in numeric order.
        var sql = string.Concat(Enumerable.Range(1, 16).Select(i => $"CREATE TABLE t{i:00} (id INT PRIMARY KEY); "));
        await using var db = await TestDatabase.CreateAsync(engine, sql);
        await using var app = new ApiApp();
        var admin = await app.LoginAsync();
        await ApiApp.AddConnectionAsync(admin, db);
        // Having more tables than the limit makes the plan ask for a selection.
        Assert.True((await admin.GetFromJsonAsync<JsonElement>("/api/license")).GetProperty("needsTableSelection").GetBoolean());

        var tables = await admin.GetFromJsonAsync<JsonElement>("/api/license/tables");
        Assert.Equal("demo", tables.GetProperty("connection").GetString());
        // All 16 are offered with a maximum of 15, on the demo connection.
        Assert.Equal(15, tables.GetProperty("max").GetInt32());
        Assert.Equal(16, tables.GetProperty("tables").GetArrayLength());

        // Keys are schema.table in lower case, the form the selection endpoint receives.
        var key = (string n) => $"{db.Schema}.{n}".ToLowerInvariant();
        // An unknown table is refused with 422, and so is choosing all 16, since that exceeds 15.
        var res = await admin.PostAsJsonAsync("/api/license/tables", new { tables = new[] { key("nada") } });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, res.StatusCode);
        res = await admin.PostAsJsonAsync("/api/license/tables", new { tables = Enumerable.Range(1, 16).Select(i => key($"t{i:00}")) });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, res.StatusCode);
        // Picking just two is accepted and clears the selection prompt, so fewer than 15 is
        // allowed.
        var plan = await JsonOf(await admin.PostAsJsonAsync("/api/license/tables", new { tables = new[] { key("t01"), key("t02") } }));
        Assert.Equal(2, plan.GetProperty("freeTables").GetArrayLength());
        Assert.False(plan.GetProperty("needsTableSelection").GetBoolean());
        var selected = (await admin.GetFromJsonAsync<JsonElement>("/api/license/tables")).GetProperty("tables")
            .EnumerateArray().Where(t => t.GetProperty("selected").GetBoolean()).Select(t => t.GetProperty("name").GetString());
        Assert.Equal(["t01", "t02"], selected);
        // The metadata listing then shows only the two chosen tables.
        var meta = await admin.GetFromJsonAsync<JsonElement>("/api/meta/demo/tables");
        Assert.Equal(2, meta.GetProperty("tables").GetArrayLength());
    }

    [Fact]
    public void Cli_keygen_issue_and_show()
    {
        // Exit codes: 0 on success, 1 when a command's arguments are invalid, and 2 when the usage
        // text is printed.
        var dir = Directory.CreateTempSubdirectory("mnt-llaves-").FullName;
        try
        {
            var key = UntrustedKey(dir);
            Assert.StartsWith(LicenseKey.Prefix + ".", key);
            var priv = Path.Combine(dir, "velnebex-licencias-privada.pem");
            var before = File.ReadAllText(priv);
            var err = new StringWriter();
            // A second keygen in the same folder fails and leaves the existing private key byte
            // for byte unchanged.
            Assert.Equal(1, LicenseCli.Run(["keygen", dir], TextWriter.Null, err));
            Assert.Contains("no se sobrescribe", err.ToString());
            Assert.Equal(before, File.ReadAllText(priv));

            err = new StringWriter();
            // show verifies the signature too, so the self-signed key is refused.
            Assert.Equal(1, LicenseCli.Run(["show", key], TextWriter.Null, err));
            Assert.Contains("la firma no es válida", err.ToString());
            err = new StringWriter();
            // An unknown plan, a missing organisation and negative days each exit with 1.
            Assert.Equal(1, LicenseCli.Run(["issue", "--key", priv, "--org", "Acme", "--plan", "oro"], TextWriter.Null, err));
            Assert.Contains("Plan inválido", err.ToString());
            Assert.Equal(1, LicenseCli.Run(["issue", "--key", priv, "--plan", "pro"], TextWriter.Null, TextWriter.Null));
            Assert.Equal(1, LicenseCli.Run(["issue", "--key", priv, "--org", "Acme", "--plan", "pro", "--days", "-1"], TextWriter.Null, TextWriter.Null));
        }
        finally { Directory.Delete(dir, true); }

        // No command, a command missing its argument, or an unknown command all print the usage to
        // the error writer and exit with 2.
        foreach (string[] args in new[] { Array.Empty<string>(), ["show"], ["keygen"], ["borrar", "x"] })
        {
            var err = new StringWriter();
            Assert.Equal(2, LicenseCli.Run(args, TextWriter.Null, err));
            Assert.StartsWith("Uso: license", err.ToString());
        }
    }

    [Fact]
    public async Task License_mode_of_the_program_prints_the_usage_on_wrong_arguments()
    {
        // HealthProbe serves only to locate the API assembly, which is then run through dotnet in
        // license mode. show without a key must exit with 2 and print the usage to standard error.
        var dll = typeof(HealthProbe).Assembly.Location;
        var p = Process.Start(new ProcessStartInfo("dotnet", [dll, "license", "show"]) { RedirectStandardError = true })!;
        var err = await p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        Assert.Equal(2, p.ExitCode);
        Assert.StartsWith("Uso: license", err);
    }
}
