/*
 * Maps the HTTP routes under /api/connections, plus /api/engines, that list, read, save, delete
 * and test database connection definitions. Reads filter stored connections through a per-request
 * visibility predicate, while the write and test routes also require the manage-connections
 * policy. Save and test both pass the request through BuildDefinitionAsync, which normalizes the
 * id, validates the fields and can fall back to the stored connection string. Responses go through
 * ToResponse, which returns only the server and database parsed from the connection string, never
 * the string itself. After a save or delete the license is invalidated and the schema service is
 * told the connection changed.
 */
using System.Data.Common;
using Mantenedores.Api.Auth;
using Mantenedores.Api.Licensing;
using Mantenedores.Core.Connections;
using Mantenedores.Core.Errors;
using Mantenedores.Core.Overrides;
using Mantenedores.Core.Providers;
using Mantenedores.Core.Security;
using Mantenedores.Core.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Mantenedores.Api.Endpoints;

public static partial class ConnectionEndpoints
{
    // Permiso necesario para administrar conexiones (crear, editar, borrar, probar).
    private static readonly string ManageConnectionsPolicy =
        Permissions.Policy(Permissions.ManageConnections);

    public static void MapConnections(this IEndpointRouteBuilder app)
    {
        // The group only demands an authenticated user; /api/engines is mapped on app outside the
        // group, so it needs its own RequireAuthorization.
        var g = app.MapGroup("/api/connections").RequireAuthorization();

        // Sin "configurar conexiones", las rutas de escritura responden 403.
        g.MapGet("/", async (IConnectionStore store, HttpContext http,
            HttpAccessContext access, CancellationToken ct) =>
        {
            // The predicate is built once per request and then applied to every stored connection;
            // with the manage permission it accepts all ids.
            var visible = await VisibleAsync(http, access, ct);
            var all = await store.ListAsync(ct);
            return all.Where(c => visible(c.Id)).Select(ToResponse);
        });

        g.MapGet("/{id}", async (string id, IConnectionStore store,
            HttpContext http, HttpAccessContext access, CancellationToken ct) =>
        {
            var c = await store.GetAsync(id, ct);
            // The && short-circuits, so visibility is only resolved when the connection exists; a
            // hidden connection gets the same 404 as a missing one.
            var visible = c is not null && (await VisibleAsync(http, access, ct))(c.Id);
            return visible ? Results.Ok(ToResponse(c!)) : Results.NotFound();
        });

        app.MapGet("/api/engines", (ProviderRegistry providers) =>
            providers.All.Select(p => new EngineResponse(p.Engine, p.DisplayName,
                p.ExampleConnectionString)))
           .RequireAuthorization();

        // The id comes from the route and req.Id is ignored, so the same PUT both creates and
        // replaces a connection.
        g.MapPut("/{id}", async (string id, ConnectionRequest req,
            IConnectionStore store, SchemaService schemas, ProviderRegistry providers,
            LicenseService license, CancellationToken ct) =>
        {
            var def = await BuildDefinitionAsync(id, req, store, providers, ct);
            // The existence check uses the normalized def.Id, so " Ventas" and "ventas" count as
            // the same connection; only new ones go through the plan-limit check.
            if (await store.GetAsync(def.Id, ct) is null) // crear, no editar
                await license.EnsureRoomForConnectionAsync(ct); // tope del plan
            await store.SaveAsync(def, ct);
            license.Invalidate();
            await schemas.SchemaChangedAsync(def.Id, ct);

            // NUNCA carga tablas automáticamente: si el plan exige elegir tablas,
            // se prepara el contexto de la conexión para que el selector tenga
            // datos enseguida. Un fallo aquí no impide responder.
            var s = await license.GetAsync(ct);
            if (s.NeedsTableSelection)
            {
                try
                {
                    // Called only to prepare the context ahead of time; any failure other than
                    // cancellation is swallowed so the save still returns 200.
                    await schemas.GetContextAsync(def.Id, ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException) { }
            }
            // Devuelve la conexión → 200 (representa un recurso existente).
            return Results.Ok(ToResponse(def));
        }).RequireAuthorization(ManageConnectionsPolicy);

        g.MapDelete("/{id}", async (string id, IConnectionStore store,
            SchemaService schemas, IProposalStore proposals,
            LicenseService license, CancellationToken ct) =>
        {
            // When nothing was deleted, the dependent data below is left untouched and the route
            // answers 404.
            if (!await store.DeleteAsync(id, ct)) return Results.NotFound();
            license.Invalidate();

            // Se borra también lo que dependía de la conexión, para que un id
            // reutilizado no herede datos de la conexión borrada.
            await schemas.Overrides.DeleteAllAsync(id, ct);
            await schemas.Snapshots.DeleteAsync(id, ct);
            await proposals.DeleteAllAsync(id, ct);
            await schemas.SchemaChangedAsync(id, ct);
            return Results.NoContent();
        }).RequireAuthorization(ManageConnectionsPolicy);

        // Tests req.Id from the body without saving; with no connection string sent, the stored
        // one for that id is used, so an existing connection can be tested without resending its
        // password.
        g.MapPost("/test", async (ConnectionRequest req, IConnectionStore store,
            SchemaService schemas, ProviderRegistry providers, CancellationToken ct) =>
        {
            var def = await BuildDefinitionAsync(req.Id, req, store, providers, ct);
            try
            {
                // An unsupported server still counts as a successful call: Ok is false and the
                // message explains why.
                var r = await schemas.TestAsync(def, ct);
                return Results.Ok(new TestResult(r.Server.IsSupported, r.Tables,
                    r.Server.IsSupported ? null : SchemaService.UnsupportedMessage(r.Server),
                    r.Server.Description,
                    r.Server.IsSupported,
                    // Parámetros del servidor, para mostrarlos junto al resultado.
                    r.Server.Settings));
            }
            catch (Exception ex) when (
                ex is DbException or InvalidOperationException
                   or ArgumentException or TimeoutException)
            {
                // Only these exception types become a 200 with Ok false; validation errors from
                // BuildDefinitionAsync are thrown before the try and are not caught here.
                return Results.Ok(new TestResult(false, 0, ex.Message));
            }
        }).RequireAuthorization(ManageConnectionsPolicy);
    }

    /// <summary>
    /// Predicado de visibilidad de conexiones para este usuario.
    /// </summary>
    internal static async Task<Func<string, bool>> VisibleAsync(
        HttpContext http, HttpAccessContext access, CancellationToken ct)
    {
        if (await access.HasAsync(http.User, http, Permissions.ManageConnections, ct))
            return _ => true;
        // Without the manage permission, visibility is decided per id by the user's access rules.
        var ua = await access.ForAsync(http.User, http, ct);
        return ua.CanSeeConnection;
    }

    private static async Task<ConnectionDefinition> BuildDefinitionAsync(string id,
        ConnectionRequest req, IConnectionStore store, ProviderRegistry providers,
        CancellationToken ct)
    {
        // A null id becomes an empty string, which then fails the pattern; " Ventas-01 " becomes
        // "ventas-01".
        id = (id ?? "").Trim().ToLowerInvariant();
        if (!IdPattern().IsMatch(id))
            throw new ValidationException("id", "use solo minúsculas, números, - o _ (máx. 50)");
        if (string.IsNullOrWhiteSpace(req.Name))
            throw new ValidationException("name", "es obligatorio");
        // An empty engine name is rejected before the registry lookup, so the message names the
        // field rather than an uninstalled engine.
        if (req.Engine.Name.Length == 0)
            throw new ValidationException("engine", "es obligatorio");
        // ❶ Solo se aceptan motores instalados.
        if (!providers.Has(req.Engine))
            throw new ValidationException("engine", $"el motor {req.Engine} no está instalado");

        // ❷ Sin connectionString se reutiliza la ya guardada, así el cliente no
        // necesita conocerla para editar la conexión.
        string cs = req.ConnectionString;
        // A blank or whitespace string counts as absent.
        if (string.IsNullOrWhiteSpace(cs))
        {
            // Looked up by the normalized id; when no connection is stored under it, the string is
            // required.
            var existing = await store.GetAsync(id, ct);
            cs = existing?.ConnectionString
                 ?? throw new ValidationException("connectionString", "es obligatoria");
        }
        // ❸ Validar el formato de la cadena.
        try { _ = new DbConnectionStringBuilder { ConnectionString = cs }; }
        catch (ArgumentException)
        {
            // The builder is only used to parse; it is discarded, and parse errors become a field
            // error.
            throw new ValidationException("connectionString", "formato inválido");
        }
        // The engine is taken from the registry entry rather than the request. Schemas are
        // trimmed, blanks dropped and exact duplicates removed in first-seen order: [" dbo",
        // "dbo", ""] gives ["dbo"], while "DBO" and "dbo" are both kept.
        return new ConnectionDefinition
        {
            Id = id,
            Name = req.Name.Trim(),
            Engine = providers.Get(req.Engine).Engine,
            ConnectionString = cs,
            Schemas = (req.Schemas ?? new List<string>())
                .Select(s => s.Trim()).Where(s => s.Length > 0).Distinct().ToList(),
            AllowSamples = req.AllowSamples
        };
    }

    private static ConnectionResponse ToResponse(ConnectionDefinition c)
    {
        // El DTO no expone la contraseña (c.ConnectionString queda en el servidor).
        var csb = new DbConnectionStringBuilder { ConnectionString = c.ConnectionString };
        // Returns the first non-empty value among the given keys: "Data Source=srv1;Initial
        // Catalog=ventas" gives Server "srv1" and Database "ventas".
        string? Get(params string[] keys) => keys
            .Select(k => csb.TryGetValue(k, out var v) ? v?.ToString() : null)
            .FirstOrDefault(v => !string.IsNullOrEmpty(v));

        return new ConnectionResponse(
            c.Id,
            c.Name,
            c.Engine,
            c.Schemas,
            Server: Get("Server", "Data Source", "Host", "Address"),
            Database: Get("Database", "Initial Catalog"),
            c.AllowSamples);
    }

    /// <summary>
    /// The first character must be a letter or digit, and the whole id is 1 to 50 characters long.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[a-z0-9][a-z0-9_-]{0,49}$")]
    private static partial System.Text.RegularExpressions.Regex IdPattern();

    /// <summary>
    /// Id is read only by the test route; PUT takes the id from the URL.
    /// </summary>
    public sealed record ConnectionRequest(
        string Id,
        string Name,
        DatabaseEngine Engine,
        string ConnectionString,
        List<string>? Schemas,
        bool AllowSamples = false);

    public sealed record ConnectionResponse(
        string Id,
        string Name,
        DatabaseEngine Engine,
        IReadOnlyList<string> Schemas,
        string? Server,
        string? Database,
        bool AllowSamples = false);
    public sealed record EngineResponse(
        DatabaseEngine Name,
        string Label,
        string Example);
    /// <summary>
    /// The failure path fills only Ok, Tables and Error, leaving Server, Supported and Settings
    /// null.
    /// </summary>
    public sealed record TestResult(bool Ok, int Tables, string? Error,
        string? Server = null,
        bool? Supported = null,
        IReadOnlyDictionary<string, string>? Settings = null);
}
