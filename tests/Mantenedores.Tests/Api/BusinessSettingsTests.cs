/*
 * Tests the settings that need the Business plan. A theory starts a host with each such setting
 * and no licence. The host must still start, log the setting, keep health, session and licence
 * open, and answer 403 on the rest of /api. The other tests resolve services from test hosts to
 * check what each setting turns on: two hosts sharing a Postgres metadata database through change
 * stamps, data-protection keys stored in that database and encrypted with a certificate, OTLP
 * export to a collector built in the test, and bearer-token sign-in with claims mapped by
 * ClaimsMapper.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Mantenedores.Api.Auth;
using Mantenedores.Core.Connections;
using Mantenedores.Core.Overrides;
using Mantenedores.Core.Providers;
using Mantenedores.Core.Services;
using Mantenedores.Metadata;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using OpenTelemetry.Metrics;
using OpenTelemetry.Trace;
using static Mantenedores.Tests.Api.ApiApp;

namespace Mantenedores.Tests.Api;

/// <summary>
/// Ajustes del plan Empresa: el programa arranca, los nombra en el log y cierra /api con 403; las clases
/// que hay detrás de cada uno se prueban directamente.
/// </summary>
public sealed class BusinessSettingsTests
{
    /// <summary>
    /// The shared HMAC key: Token signs with it and the JWT-mode hosts validate against it.
    /// </summary>
    const string SigningKey = "clave-compartida-del-idp-0123456789abcdef";

    /// <summary>Guarda lo que el programa escribe en el log.</summary>
    sealed class LogSink : ILoggerProvider, ILogger
    {
        /// <summary>
        /// A concurrent queue, because the host logs from its own threads while the test reads the
        /// lines.
        /// </summary>
        public readonly ConcurrentQueue<string> Lines = new();
        /// <summary>
        /// The same instance is both provider and logger for every category, so all lines from
        /// every category end up in one queue.
        /// </summary>
        public ILogger CreateLogger(string categoryName) => this;
        /// <summary>
        /// Scopes are not recorded; returning null tells callers there is nothing to dispose.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        /// <summary>
        /// Every level is captured, so the check at the end does not depend on the level used.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => true;
        /// <summary>
        /// Stores the formatted message only; an exception is included only if the formatter puts
        /// it in the message.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            => Lines.Enqueue(formatter(state, exception));
        /// <summary>
        /// Nothing to release, and the queue stays readable after the host is disposed.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>
    /// Points the metadata store at the test Postgres database.
    /// </summary>
    static Dictionary<string, string?> PgMetadata(TestDatabase db) => new()
    {
        ["Metadata:Provider"] = "Postgres", ["Metadata:ConnectionString"] = db.ConnectionString,
    };

    [Theory]
    [InlineData("Metadata:Provider")]
    [InlineData("DataProtection:KeyStore=Database")]
    [InlineData("Telemetry:OtlpEndpoint")]
    [InlineData("Auth:Mode=Jwt")]
    public async Task With_a_business_setting_the_program_starts_logs_it_and_closes_the_api(string setting)
    {
        // Only the metadata case needs a real database. The other cases get null, which await
        // using allows.
        await using var db = setting == "Metadata:Provider" ? await TestDatabase.CreateAsync("Postgres", "") : null;
        // Turns the theory argument into configuration. The default branch is the JWT case, which
        // also needs the signing key so the host can validate tokens.
        var settings = setting switch
        {
            "Metadata:Provider" => PgMetadata(db!),
            "DataProtection:KeyStore=Database" => new() { ["DataProtection:KeyStore"] = "Database" },
            "Telemetry:OtlpEndpoint" => new() { ["Telemetry:OtlpEndpoint"] = "http://127.0.0.1:9" },
            _ => new Dictionary<string, string?> { ["Auth:Mode"] = "Jwt", ["Auth:Jwt:SigningKey"] = SigningKey },
        };
        var sink = new LogSink();
        await using var app = new ApiApp(settings);
        // The logging provider is added on a derived factory so that startup lines reach the sink.
        // Requests go through logged, not app.
        await using var logged = app.WithWebHostBuilder(b => b.ConfigureLogging(l => l.AddProvider(sink)));
        HttpClient client;
        // In JWT mode the login endpoint returns 404 (as the JWT test shows), so this client sends
        // a signed bearer token instead.
        if (setting == "Auth:Mode=Jwt")
        {
            client = logged.CreateClient();
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token(new() { ["sub"] = "ana", ["role"] = "admin" }));
        }
        else client = await ApiApp.LoginAsync(logged);

        // Salud, sesión y licencia quedan abiertas para poder activar una licencia Empresa.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/health")).StatusCode);
        // The session endpoint answers even though the plan closes the rest of the API.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/auth/me")).StatusCode);
        var plan = await JsonOf(await client.GetAsync("/api/license"));
        // The licence response lists the settings that need the Business plan, and the first one
        // names the setting under test.
        Assert.Contains(setting, plan.GetProperty("requiresBusiness")[0].GetString());
        foreach (var url in new[] { "/api/connections", "/api/security/users" })
        {
            // Both an ordinary endpoint and the security endpoint are closed, and the reason names
            // the plan and the setting.
            var gated = await client.GetAsync(url);
            Assert.Equal(HttpStatusCode.Forbidden, gated.StatusCode);
            var reason = await gated.Content.ReadAsStringAsync();
            Assert.Contains("plan Empresa", reason);
            Assert.Contains(setting, reason);
        }
        // The startup log names the setting too.
        Assert.Contains(sink.Lines, l => l.Contains("plan Empresa sin esa licencia") && l.Contains(setting));
    }

    [Fact]
    public async Task Two_hosts_on_one_postgres_metadata_database_pass_changes_through_the_stamps()
    {
        await using var db = await TestDatabase.CreateAsync("Postgres", "CREATE TABLE clientes (id INT PRIMARY KEY, nombre VARCHAR(40));");
        // Con varias instancias las llaves van en la base, para que ambas lean la cadena de conexión guardada.
        var settings = new Dictionary<string, string?>(PgMetadata(db)) { ["Metadata:SyncIntervalSeconds"] = "1", ["DataProtection:KeyStore"] = "Database" };
        await using var one = new ApiApp(settings);
        await using var two = new ApiApp(settings);
        // The connection is saved through host one only; host two finds it through the shared
        // metadata database.
        await one.Services.GetRequiredService<IConnectionStore>().SaveAsync(new ConnectionDefinition
        {
            Id = "demo", Name = "demo", Engine = DatabaseEngine.Postgres, ConnectionString = db.ConnectionString, Schemas = ["public"],
        }, default);
        SchemaService a = one.Services.GetRequiredService<SchemaService>(), b = two.Services.GetRequiredService<SchemaService>();
        // Reads the table label from the full, unrestricted schema context of the given host.
        async Task<string> LabelAt(SchemaService s) =>
            (await s.GetUnrestrictedContextAsync("demo", default)).Schema.FindTable("public", "clientes")!.Label;
        // Host two starts with no label because no override exists yet.
        Assert.Equal("", await LabelAt(b));

        // Ajustes: lo que guarda una instancia lo ve la otra cuando llega el aviso.
        await one.Services.GetRequiredService<IOverrideStore>().SaveAsync("demo", "public", "clientes", new TableOverride { Label = "Cartera" }, "admin", default);
        // Saving the override is not enough: OverridesChangedAsync stamps the change, and host two
        // reloads on a later sync.
        await a.OverridesChangedAsync("demo", default);
        // Eventually retries the check until host two has picked up the stamp.
        await Eventually(async () => await LabelAt(b) == "Cartera");

        // Esquema: la otra sigue con su copia hasta que llega el aviso.
        await db.ExecuteAsync("ALTER TABLE clientes ADD telefono VARCHAR(20)");
        // Waits longer than the 1-second sync interval to show that, without a stamp, host two
        // keeps its cached schema.
        await Task.Delay(1500);
        bool HasPhone(Mantenedores.Core.Schema.DatabaseSchema s) => s.FindTable("public", "clientes")!.Columns.Any(c => c.Name == "telefono");
        Assert.False(HasPhone(await b.GetRawSchemaAsync("demo", default)));
        // Stamping the schema change is what makes host two read the new column.
        await a.SchemaChangedAsync("demo", default);
        await Eventually(async () => HasPhone(await b.GetRawSchemaAsync("demo", default)));
    }

    [Fact]
    public async Task Keys_kept_in_the_metadata_database_are_encrypted_with_the_certificate_and_read_by_another_host()
    {
        var dir = Directory.CreateTempSubdirectory("mnt-cert-").FullName;
        // Makes a 2048-bit RSA key and a self-signed certificate, then writes it as a
        // password-protected PFX used to encrypt stored keys.
        using (var rsa = RSA.Create(2048))
        {
            var req = new CertificateRequest("CN=mnt-pruebas", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Valid from a day back, so the certificate is already valid when it is used.
            using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
            File.WriteAllBytes(Path.Combine(dir, "llaves.pfx"), cert.Export(X509ContentType.Pfx, "clave-pfx"));
        }
        var settings = new Dictionary<string, string?>
        {
            ["DataProtection:KeyStore"] = "Database",
            ["DataProtection:CertificatePath"] = Path.Combine(dir, "llaves.pfx"),
            ["DataProtection:CertificatePassword"] = "clave-pfx",
        };
        await using var one = new ApiApp(settings);
        // Protecting a value makes the key ring create a key and write it to the database.
        var secret = one.Services.GetRequiredService<IDataProtectionProvider>().CreateProtector("pruebas").Protect("Password=secreta");

        await using (var c = one.Services.GetRequiredService<MetadataDatabase>().CreateConnection())
        {
            await c.OpenAsync();
            await using var cmd = c.CreateCommand();
            // Reads the stored key XML directly. EncryptedData is present and no plain masterKey
            // element appears, so the key was stored encrypted.
            cmd.CommandText = "SELECT xml FROM mnt_dataprotection_key";
            var xml = (string)(await cmd.ExecuteScalarAsync())!;
            Assert.Contains("EncryptedData", xml);
            Assert.DoesNotContain("<masterKey", xml);
        }

        // The second host shares the data directory and the certificate settings. Unprotect
        // succeeds only if it reads the same key and can decrypt it.
        await using var two = new ApiApp(new(settings) { ["Storage:DataDirectory"] = one.DataDirectory });
        Assert.Equal("Password=secreta", two.Services.GetRequiredService<IDataProtectionProvider>().CreateProtector("pruebas").Unprotect(secret));
        // Removes the temporary folder that holds the PFX.
        Directory.Delete(dir, true);
    }

    [Theory]
    [InlineData("HttpProtobuf", "/v1/traces", "/v1/metrics")]
    [InlineData("Grpc", "/opentelemetry.proto.collector.trace.v1.TraceService/Export", "/opentelemetry.proto.collector.metrics.v1.MetricsService/Export")]
    public async Task Traces_and_metrics_are_exported_over_otlp(string protocol, string traces, string metrics)
    {
        // Un colector OTLP mínimo: guarda el cuerpo de cada POST por ruta.
        var received = new ConcurrentDictionary<string, string>();
        // A minimal in-test host acting as the OTLP collector.
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 picks a free port. gRPC needs HTTP/2 on a plain connection, so that listener is
        // HTTP/2 only; the protobuf protocol uses HTTP/1.
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0,
            l => l.Protocols = protocol == "Grpc" ? HttpProtocols.Http2 : HttpProtocols.Http1));
        await using var collector = builder.Build();
        // One handler for every path; it records the body under the request path.
        collector.Run(async http =>
        {
            using var body = new MemoryStream();
            await http.Request.Body.CopyToAsync(body);
            // Latin1 maps each byte to one character, so ASCII text inside binary protobuf stays
            // searchable. Bodies are appended because several batches can reach the same path.
            received.AddOrUpdate(http.Request.Path, _ => Encoding.Latin1.GetString(body.ToArray()), (_, old) => old + Encoding.Latin1.GetString(body.ToArray()));
            // A gRPC client reads success from the application/grpc content type and a grpc-status
            // trailer of 0.
            if (protocol == "Grpc") { http.Response.ContentType = "application/grpc"; http.Response.AppendTrailer("grpc-status", "0"); }
        });
        await collector.StartAsync();

        // Points the host's exporter at the collector with the chosen protocol and a service name
        // to look for.
        await using (var app = new ApiApp(new()
        {
            ["Telemetry:OtlpEndpoint"] = collector.Urls.Single(), ["Telemetry:OtlpProtocol"] = protocol,
            ["Telemetry:ServiceName"] = "mnt-pruebas",
        }))
        {
            // Any request produces a server span and a duration measurement, whatever status it
            // returns.
            await app.CreateClient().GetAsync("/api/connections");
            // La traza y la medida se cierran tras la respuesta: se vacían hasta que llegan al colector.
            bool Sent(string path, string text) => received.GetValueOrDefault(path)?.Contains(text) == true;
            // Keeps flushing until the collector has the span for the request path on the traces
            // endpoint.
            await Eventually(() => Task.FromResult(app.Services.GetRequiredService<TracerProvider>().ForceFlush() && Sent(traces, "/api/connections")));
            // Same for metrics, waiting for the standard HTTP server duration instrument on the
            // metrics endpoint.
            await Eventually(() => Task.FromResult(app.Services.GetRequiredService<MeterProvider>().ForceFlush() && Sent(metrics, "http.server.request.duration")));
        }

        // The service name is carried in the exported trace data.
        Assert.Contains("mnt-pruebas", received.GetValueOrDefault(traces));
    }

    /// <summary>
    /// Signs an HS256 token that expires in five minutes. Passing a different key yields a token
    /// the host rejects.
    /// </summary>
    static string Token(Dictionary<string, object> claims, string key = SigningKey) => new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
    {
        Claims = claims,
        Expires = DateTime.UtcNow.AddMinutes(5),
        SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key)), SecurityAlgorithms.HmacSha256),
    });

    [Fact]
    public async Task Identity_provider_tokens_are_checked_and_their_claims_mapped()
    {
        // NameClaim is tried in the order listed, RoleClaim is a dotted path into a nested claim,
        // and RequiredScope must appear in the scope claim.
        await using var app = new ApiApp(new()
        {
            ["Auth:Mode"] = "Jwt", ["Auth:Jwt:SigningKey"] = SigningKey, ["Auth:Jwt:NameClaim"] = "upn,email",
            ["Auth:Jwt:RoleClaim"] = "realm_access.roles", ["Auth:Jwt:RequiredScope"] = "mnt.api",
        });
        var client = app.CreateClient();
        // Sets the Authorization header per request, so the client's default headers stay empty.
        async Task<HttpResponseMessage> Get(string url, string token)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return await client.SendAsync(req);
        }
        // realm_access is a JSON element, so the token holds a nested object. Its roles include
        // the same admin role in two spellings.
        var claims = new Dictionary<string, object>
        {
            ["sub"] = "u-1", ["email"] = "ana@empresa.cl", ["upn"] = "ana", ["scope"] = "openid mnt.api",
            ["realm_access"] = JsonSerializer.SerializeToElement(new { roles = new[] { "Admin", "lector", "admin" } }),
        };

        var me = await (await Get("/api/auth/me", Token(claims))).Content.ReadFromJsonAsync<JsonElement>();
        // upn is listed before email in NameClaim, so it wins.
        Assert.Equal("ana", me.GetProperty("name").GetString());
        // Roles are de-duplicated ignoring case, and the first spelling and the order are kept.
        Assert.Equal(["Admin", "lector"], me.GetProperty("roles").EnumerateArray().Select(r => r.GetString()));
        // The admin role counts whatever its case.
        Assert.True(me.GetProperty("isAdmin").GetBoolean());
        // JWT mode is a Business setting, so without a licence the API stays closed even for an
        // admin.
        Assert.Equal(HttpStatusCode.Forbidden, (await Get("/api/connections", Token(claims))).StatusCode);
        // In JWT mode there is no password login.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync("/api/auth/login", new { username = "admin", password = ApiApp.Password })).StatusCode);

        // A token signed with another key is rejected with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Get("/api/auth/me", Token(claims, "otra-clave-de-firma-0123456789abcdef0123"))).StatusCode);
        // The scope match is case-sensitive: Mnt.Api does not satisfy mnt.api.
        claims["scope"] = "openid Mnt.Api";
        Assert.Equal(HttpStatusCode.Unauthorized, (await Get("/api/auth/me", Token(claims))).StatusCode);
    }

    [Fact]
    public void Claims_are_mapped_from_repeated_json_and_nested_values()
    {
        // An empty preferred_username, groups given once as a JSON array (with a number and a case
        // duplicate) and once as plain text, a role value that is not valid JSON, and a nested
        // JSON claim.
        var user = new ClaimsPrincipal(new ClaimsIdentity(
        [
            new Claim("preferred_username", ""), new Claim("email", "ana@empresa.cl"),
            new Claim("groups", "[\"ventas\",1,\"Ventas\"]"), new Claim("groups", "bodega"),
            new Claim("role", "[no-json"), new Claim("resource_access", "{\"mnt\":{\"roles\":[\"editor\"]}}"),
        ]));
        // With no configured name claim, the empty preferred_username is skipped and email is
        // used.
        Assert.Equal("ana@empresa.cl", ClaimsMapper.Name(user, null));
        // A configured name claim that is missing gives null, with no fallback to the default
        // claims.
        Assert.Null(ClaimsMapper.Name(user, "upn"));
        // Default roles: role claims come first, and text that does not parse as JSON is kept as
        // it is. The groups array is expanded with non-strings and case duplicates dropped, then
        // the plain groups value follows.
        Assert.Equal(["[no-json", "ventas", "bodega"], ClaimsMapper.Roles(user, null));
        // The setting is a comma list with spaces trimmed. A dotted path reads inside a
        // JSON-valued claim, and entries keep the order of the list.
        Assert.Equal(["editor", "ventas", "bodega"], ClaimsMapper.Roles(user, " resource_access.mnt.roles , groups "));
        // A path into a value that is not a JSON object yields no roles.
        Assert.Empty(ClaimsMapper.Roles(user, "role.x"));
    }
}
