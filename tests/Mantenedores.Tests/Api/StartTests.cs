/*
 * Checks what the host exposes at startup: anonymous health, login and the token it returns,
 * problem-details errors together with the page served at the root, and the two command-line
 * modes, health probe and password hashing.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Mantenedores.Api.Auth;
using Mantenedores.Api.Infrastructure;

namespace Mantenedores.Tests.Api;

public sealed class StartTests
{
    [Fact]
    public async Task Health_answers_anonymously()
    {
        await using var app = new ApiApp();
        var res = await app.CreateClient().GetAsync("/api/health");
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        Assert.Equal("Healthy", await res.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Login_gives_a_token_that_me_accepts_and_a_wrong_password_is_refused()
    {
        await using var app = new ApiApp();
        var client = await app.LoginAsync();
        var me = await client.GetFromJsonAsync<JsonElement>("/api/auth/me");
        Assert.Equal("admin", me.GetProperty("name").GetString());
        Assert.True(me.GetProperty("isAdmin").GetBoolean());

        var wrong = await app.CreateClient().PostAsJsonAsync("/api/auth/login", new { username = "admin", password = "otra-clave" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
    }

    [Fact]
    public async Task Errors_come_back_as_problem_details_with_their_status()
    {
        await using var app = new ApiApp();
        var client = await app.LoginAsync();
        // Una conexión que no existe: NotFoundException → 404 de ErrorHandler.
        var res = await client.GetAsync("/api/meta/nada/tables");
        Assert.Equal(HttpStatusCode.NotFound, res.StatusCode);
        Assert.Equal("application/problem+json", res.Content.Headers.ContentType?.MediaType);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/no-existe")).StatusCode);
        Assert.Contains("<base href=\"/\"", await client.GetStringAsync("/"));
    }

    [Fact]
    public async Task Healthcheck_mode_probes_a_running_host()
    {
        await using var app = new ApiApp();
        // The probe makes its own network call, so the app runs on a real Kestrel port. Port 0
        // lets the operating system choose a free one.
        app.UseKestrel(0);
        app.StartServer();
        var url = app.ClientOptions.BaseAddress.ToString().TrimEnd('/');
        Assert.Equal(0, await HealthProbe.RunAsync(url));
        // With nothing listening at that address, the probe exits with 1.
        Assert.Equal(1, await HealthProbe.RunAsync("http://127.0.0.1:9"));
    }

    [Fact]
    public async Task Hash_password_mode_prints_a_verifiable_hash()
    {
        var dll = typeof(HealthProbe).Assembly.Location;
        // Runs the built API assembly through dotnet in hash-password mode. The printed output,
        // trimmed of its line break, must verify against the same password.
        var p = Process.Start(new ProcessStartInfo("dotnet", [dll, "hash-password", "Otra-clave-9"])
            { RedirectStandardOutput = true })!;
        var hash = (await p.StandardOutput.ReadToEndAsync()).Trim();
        await p.WaitForExitAsync();
        Assert.Equal(0, p.ExitCode);
        Assert.True(PasswordHasher.Verify("Otra-clave-9", hash));
    }
}
