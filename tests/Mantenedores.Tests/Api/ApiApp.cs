using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Mantenedores.Api.Auth;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using MySqlConnector;
using Npgsql;

namespace Mantenedores.Tests.Api;

/// <summary>
/// Una instalación propia del programa (carpeta de datos nueva, plan Gratis) servida en memoria,
/// con el usuario administrador <c>admin</c> / <see cref="Password"/>.
/// </summary>
public sealed class ApiApp : WebApplicationFactory<Program>
{
    public const string Password = "Secreta123";
    private static readonly string Hash = PasswordHasher.Hash(Password);
    private readonly Dictionary<string, string?> _settings;

    public string DataDirectory { get; } = Directory.CreateTempSubdirectory("mnt-api-").FullName;

    public ApiApp(Dictionary<string, string?>? settings = null)
    {
        _settings = new()
        {
            ["Storage:DataDirectory"] = DataDirectory,
            ["Auth:Mode"] = "Local",
            ["Auth:JwtKey"] = "clave-de-pruebas-0123456789abcdef0123456789abcdef",
            ["Auth:AdminRoles:0"] = "admin",
            ["Auth:Users:0:Username"] = "admin",
            ["Auth:Users:0:PasswordHash"] = Hash,
            ["Auth:Users:0:Roles:0"] = "admin",
        };
        foreach (var (k, v) in settings ?? new()) _settings[k] = v;
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        foreach (var (k, v) in _settings) builder.UseSetting(k, v);
    }

    /// <summary>Un cliente con la sesión del usuario indicado.</summary>
    public Task<HttpClient> LoginAsync(string user = "admin", string password = Password) => LoginAsync(this, user, password);

    /// <summary>Lo mismo sobre un host derivado (por ejemplo, con otro registro de log).</summary>
    public static async Task<HttpClient> LoginAsync(WebApplicationFactory<Program> host, string user = "admin", string password = Password)
    {
        var client = host.CreateClient();
        var res = await client.PostAsJsonAsync("/api/auth/login", new { username = user, password });
        res.EnsureSuccessStatusCode();
        var token = (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>El cuerpo JSON de una respuesta que tiene que ser correcta.</summary>
    public static async Task<JsonElement> JsonOf(HttpResponseMessage res)
    {
        Assert.True(res.IsSuccessStatusCode, $"{(int)res.StatusCode} {await res.Content.ReadAsStringAsync()}");
        return await res.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>Inicia la prueba Pro de 30 días por su ruta, como lo haría un usuario.</summary>
    public static async Task StartTrialAsync(HttpClient admin) =>
        Assert.Equal("trial", (await JsonOf(await admin.PostAsync("/api/license/trial", null))).GetProperty("source").GetString());

    /// <summary>Espera (hasta 10 s) a que se cumpla lo que hace otro proceso en segundo plano.</summary>
    public static async Task Eventually(Func<Task<bool>> check)
    {
        for (var i = 0; i < 100 && !await check(); i++) await Task.Delay(100);
        Assert.True(await check());
    }

    /// <summary>Registra la conexión <paramref name="id"/> hacia la base de pruebas.</summary>
    public static async Task AddConnectionAsync(HttpClient client, TestDatabase db, string id = "demo", bool allowSamples = false)
    {
        var res = await client.PutAsJsonAsync($"/api/connections/{id}", new
        {
            id, name = id, engine = db.Engine, connectionString = db.ConnectionString,
            schemas = new[] { db.Schema }, allowSamples,
        });
        Assert.True(res.IsSuccessStatusCode, await res.Content.ReadAsStringAsync());
    }

    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        try { Directory.Delete(DataDirectory, true); } catch (IOException) { }
    }
}

/// <summary>
/// Una base nueva en el PostgreSQL o MariaDB de pruebas (scripts/services.sh), creada con el
/// SQL que se le pase y borrada al final.
/// </summary>
public sealed class TestDatabase : IAsyncDisposable
{
    public required string Engine { get; init; }
    public required string Name { get; init; }
    public required string ConnectionString { get; init; }
    private string AdminConnectionString { get; init; } = "";

    /// <summary>Esquema donde quedan las tablas: public en PostgreSQL, la base en MariaDB.</summary>
    public string Schema => Engine == "Postgres" ? "public" : Name;

    public static async Task<TestDatabase> CreateAsync(string engine, string sql)
    {
        var name = "mnt_t_" + Guid.NewGuid().ToString("N")[..12];
        var admin = Environment.GetEnvironmentVariable(engine == "Postgres" ? "MNT_TEST_PG" : "MNT_TEST_MYSQL")
            ?? throw new InvalidOperationException("Faltan las variables MNT_TEST_*: use scripts/test.sh");
        TestDatabase db;
        if (engine == "Postgres")
        {
            db = new TestDatabase { Engine = engine, Name = name, AdminConnectionString = admin,
                ConnectionString = new NpgsqlConnectionStringBuilder(admin) { Database = name }.ConnectionString };
        }
        else
        {
            db = new TestDatabase { Engine = engine, Name = name, AdminConnectionString = admin,
                ConnectionString = new MySqlConnectionStringBuilder(admin) { Database = name, AllowUserVariables = true }.ConnectionString };
        }
        await db.AdminAsync($"CREATE DATABASE {name}");
        if (sql.Length > 0) await db.ExecuteAsync(sql);
        return db;
    }

    /// <summary>Ejecuta SQL en la base de pruebas (para sembrar o cambiar fuera del programa).</summary>
    public Task ExecuteAsync(string sql) => RunAsync(ConnectionString, sql);

    private Task AdminAsync(string sql) => RunAsync(AdminConnectionString, sql);

    private async Task RunAsync(string connectionString, string sql)
    {
        await using System.Data.Common.DbConnection c = Engine == "Postgres"
            ? new NpgsqlConnection(connectionString) : new MySqlConnection(connectionString);
        await c.OpenAsync();
        await using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync();
    }

    public async ValueTask DisposeAsync()
    {
        NpgsqlConnection.ClearAllPools();
        MySqlConnection.ClearAllPools();
        try { await AdminAsync(Engine == "Postgres" ? $"DROP DATABASE IF EXISTS {Name} WITH (FORCE)" : $"DROP DATABASE IF EXISTS {Name}"); }
        catch (System.Data.Common.DbException) { }
    }
}
