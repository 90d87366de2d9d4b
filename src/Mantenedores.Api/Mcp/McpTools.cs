/*
 * Exposes the data-maintenance services to an AI assistant as MCP tools, each marked read-only,
 * idempotent or non-destructive for the client. Every tool body goes through Run, which turns
 * validation, domain and database exceptions into McpException so the assistant gets a readable
 * message instead of a failed call. The current request, read through the Http property, supplies
 * connection visibility, the sampling rate-limit partition and the proposer's name. The tool
 * descriptions set out the intended order: get_table, then preview_settings, then propose_settings
 * for table settings, and preview_widget before create_dashboard for dashboards.
 */
using System.ComponentModel;
using System.Data.Common;
using Mantenedores.Api.Auth;
using Mantenedores.Api.Endpoints;
using Mantenedores.Core.Connections;
using Mantenedores.Core.Dashboards;
using Mantenedores.Core.Errors;
using Mantenedores.Core.Overrides;
using Mantenedores.Core.Query;
using Mantenedores.Core.Schema;
using Mantenedores.Core.Services;
using Microsoft.AspNetCore.Http;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Mantenedores.Api.Mcp;

/// <summary>
/// Las herramientas que ve un asistente con IA conectado por MCP. Envuelven los mismos servicios que usa la pantalla: el
/// usuario ve solo las conexiones que puede ver, los datos salen con sus permisos y un ajuste propuesto queda pendiente
/// hasta que una persona lo acepte.
/// </summary>
[McpServerToolType]
public sealed class McpTools(
    IHttpContextAccessor accessor, SchemaService schemas, CrudService crud, IConnectionStore connections,
    IProposalStore proposals, HttpAccessContext access, McpSampleLimiter limiter, DashboardService dashboards)
{
    /// <summary>
    /// Resolved again on each access rather than captured, so each tool call sees its own request;
    /// outside an HTTP request the tool fails with an McpException.
    /// </summary>
    private HttpContext Http => accessor.HttpContext ?? throw new McpException("Sin solicitud HTTP.");

    [McpServerTool(Name = "list_connections", Title = "Conexiones", ReadOnly = true, Idempotent = true)]
    [Description("Lista las conexiones a bases de datos que el usuario puede ver: id, nombre, motor y si permite ver una muestra de datos.")]
    public Task<IReadOnlyList<ConnectionItem>> ListConnections(CancellationToken ct) => Run(async () =>
    {
        // The visibility check is built once per call as a predicate over connection ids and then
        // applied to every stored connection, so connections the user cannot see are dropped
        // before anything is returned.
        var visible = await ConnectionEndpoints.VisibleAsync(Http, access, ct);

        // The cast fixes Run's type argument to IReadOnlyList so it matches the method's return
        // type; without it T would be inferred as List and the method would not compile.
        return (IReadOnlyList<ConnectionItem>)(await connections.ListAsync(ct))
            .Where(c => visible(c.Id))
            .Select(c => new ConnectionItem(c.Id, c.Name, c.Engine.Name, c.Schemas, c.AllowSamples))
            .ToList();
    });

    [McpServerTool(Name = "list_tables", Title = "Tablas", ReadOnly = true, Idempotent = true)]
    [Description("Lista las tablas y vistas de una conexión con lo básico (columnas, PK, FK, nombre visible, grupo) y los avisos de ajustes que no se pudieron aplicar.")]
    public Task<MetaEndpoints.SchemaSummary> ListTables(
        [Description("Id de la conexión (de list_connections).")] string connection, CancellationToken ct) =>
        Run(async () =>
        {
            // Uses GetContextAsync, while get_table reads its warnings from
            // GetUnrestrictedContextAsync, so the two tools may build their schema view
            // differently.
            var context = await schemas.GetContextAsync(connection, ct);
            return MetaEndpoints.Summarize(context.Schema);
        });

    [McpServerTool(Name = "get_table", Title = "Tabla", ReadOnly = true, Idempotent = true)]
    [Description("Definición de una tabla tal como la lee el catálogo de la base (columnas, tipos, PK, FK, índices) y su ajuste actual (currentSettings, null si no tiene). Úsela antes de proponer un ajuste.")]
    public Task<TableDetail> GetTable(
        [Description("Id de la conexión.")] string connection,
        [Description("Esquema de la tabla (en MySQL/MariaDB, la base).")] string schema,
        [Description("Nombre de la tabla.")] string table, CancellationToken ct) =>
        Run(async () =>
        {
            // The catalog definition is read first, because both the current-settings lookup and
            // the warning filter below depend on the schema and name it returns.
            var info = await MetaEndpoints.RawTableAsync(schemas, connection, schema, table, ct);
            var current = await MetaEndpoints.FindAsync(schemas, connection, info, ct);
            // This context is used only for its override warnings; the table's own data comes from
            // info and current.
            var context = await schemas.GetUnrestrictedContextAsync(connection, ct);

            // A warning is kept when it starts with "schema.name ·" from the catalog, ignoring case,
            // as OverrideIssue writes it. For example, for sales.Orders, a warning for SALES.ORDERS
            // is kept and one for sales.OrdersArchive is not.
            var warnings = context.Schema.OverrideWarnings
                .Where(w => w.StartsWith($"{info.Schema}.{info.Name} ·", StringComparison.OrdinalIgnoreCase))
                .ToList();

            return new TableDetail(info, current, warnings);
        });

    [McpServerTool(Name = "suggest_settings", Title = "Sugerencias sin IA", ReadOnly = true, Idempotent = true)]
    [Description("Sugerencias que el servicio calcula solo con reglas sobre el catálogo (relaciones virtuales, filtros de combos, columnas técnicas, correos). Son un buen punto de partida: revíselas antes de proponer otras.")]
    public Task<IReadOnlyList<Suggestion>> SuggestSettings(
        [Description("Id de la conexión.")] string connection,
        [Description("Esquema.")] string schema, [Description("Tabla.")] string table, CancellationToken ct) =>
        Run(() => MetaEndpoints.SuggestionsAsync(schemas, connection, schema, table, ct));

    [McpServerTool(Name = "sample_rows", Title = "Muestra de datos", ReadOnly = true)]
    [Description("Las filas más recientes de una tabla (hasta 1000), con los permisos del usuario, para entender qué contienen las columnas. Solo si la conexión lo permite (allowSamples). orderedBy dice qué columnas se usaron para elegir las más recientes.")]
    public Task<SampleResult> SampleRows(
        [Description("Id de la conexión.")] string connection,
        [Description("Esquema.")] string schema,
        [Description("Tabla.")] string table,
        [Description("Cuántas filas (1 a 1000; por defecto 100).")] int take = 100, CancellationToken ct = default) =>
        Run(async () =>
        {
            // The lease is taken from a limiter partitioned by the HTTP context, and the using
            // statement disposes it once the call returns or throws.
            using var lease = await limiter.Limiter.AcquireAsync(Http, permitCount: 1, ct);

            // A denied lease is rejected at once with a retry hint instead of queuing the request.
            if (!lease.IsAcquired)
            {
                throw new McpException("Demasiadas muestras seguidas: espere un minuto y vuelva a intentar.");
            }

            // Clamp keeps the row count in range: 0 or -3 becomes 1, 5000 becomes 1000, and the
            // default 100 passes through unchanged.
            return await crud.SampleAsync(connection, schema, table, Math.Clamp(take, 1, 1000), ct);
        });

    [McpServerTool(Name = "preview_settings", Title = "Probar un ajuste", ReadOnly = true, Idempotent = true)]
    [Description("Aplica un ajuste a la tabla sin guardarlo y devuelve cómo quedaría y sus errores por campo (vacío = válido). El ajuste reemplaza al actual entero: parta de currentSettings de get_table.")]
    public Task<MetaEndpoints.OverridePreview> PreviewSettings(
        [Description("Id de la conexión.")] string connection,
        [Description("Esquema.")] string schema,
        [Description("Tabla.")] string table,
        [Description("Ajuste completo de la tabla (mismo formato que currentSettings).")] TableOverride settings,
        CancellationToken ct) =>
        Run(() => MetaEndpoints.PreviewAsync(schemas, connection, schema, table, settings, ct));

    [McpServerTool(Name = "propose_settings", Title = "Proponer un ajuste", Destructive = false)]
    [Description("Deja un ajuste como propuesta pendiente con su motivo. No cambia nada: una persona la revisa y la acepta o descarta en Configurar. Debe ser válido (pruébelo antes con preview_settings) y reemplaza al ajuste actual entero.")]
    public Task<OverrideProposal> ProposeSettings(
        [Description("Id de la conexión.")] string connection,
        [Description("Esquema.")] string schema,
        [Description("Tabla.")] string table,
        [Description("Ajuste completo de la tabla (mismo formato que currentSettings).")] TableOverride settings,
        [Description("Por qué se propone, en pocas líneas: lo leerá quien decida.")] string reason,
        CancellationToken ct) =>
        Run(() => MetaEndpoints.ProposeAsync(schemas, proposals, connection, schema, table, settings, reason, Http.User.Identity?.Name, ct));

    [McpServerTool(Name = "list_proposals", Title = "Propuestas", ReadOnly = true, Idempotent = true)]
    [Description("Propuestas de ajustes de una conexión, para no repetir una que ya está pendiente o fue descartada.")]
    public Task<IReadOnlyList<OverrideProposal>> ListProposals(
        [Description("Id de la conexión.")] string connection,
        [Description("pending (por defecto), accepted o discarded.")] string status = "pending", CancellationToken ct = default) =>
        Run(async () =>
        {
            // The result is discarded; this call runs only for what it checks or throws about the
            // connection, and that happens before the proposal store is read.
            await schemas.GetDefinitionAsync(connection, ct);
            // The status text goes to the store exactly as received, with pending used when the
            // assistant omits it.
            return await proposals.ListAsync(connection, status, ct);
        });

    [McpServerTool(Name = "list_dashboards", Title = "Dashboards", ReadOnly = true, Idempotent = true)]
    [Description("Dashboards que el usuario puede ver, con cuántos lleva la instalación y el tope del plan (limit nulo = sin tope) y de tarjetas por dashboard.")]
    public Task<DashboardList> ListDashboards(CancellationToken ct) => Run(() => dashboards.ListAsync(ct));

    [McpServerTool(Name = "preview_widget", Title = "Probar una tarjeta", ReadOnly = true, Idempotent = true)]
    [Description("Calcula una tarjeta de dashboard sin guardarla, con los permisos del usuario. type: Number (sin groupBy), Bar, Line, Pie o Top (un groupBy), Pivot (dos) o Map (latitud y longitud). query: function (Count, CountDistinct, Sum, Avg, Min, Max), column, groupBy [{column, bucket?: Day|Week|Month|Quarter|Year}], order (Key, ValueDesc, ValueAsc), limit, filters, dateColumn. from y to (AAAA-MM-DD, hasta excluido) solo si hay dateColumn.")]
    public Task<AggregateResult> PreviewWidget(
        [Description("La tarjeta: title, type, size (S, M, L), connection, schema, table y query.")] DashboardWidget widget,
        [Description("Desde (opcional).")] string? from = null,
        [Description("Hasta, excluido (opcional).")] string? to = null,
        CancellationToken ct = default) => Run(() => dashboards.PreviewAsync(widget, from, to, ct));

    [McpServerTool(Name = "create_dashboard", Title = "Crear un dashboard", Destructive = false)]
    [Description("Crea un dashboard PRIVADO del usuario con sus tarjetas (pruébelas antes con preview_widget). No se comparte con nadie: el usuario lo revisa, lo edita y decide si lo comparte. Respeta el permiso de crear dashboards y el tope del plan.")]
    public Task<DashboardView> CreateDashboard(
        [Description("Nombre (máx. 100).")] string name,
        [Description("Las tarjetas, en el orden en que se ven.")] IReadOnlyList<DashboardWidget> widgets,
        [Description("Para qué sirve, en una línea (opcional).")] string? description = null,
        CancellationToken ct = default) =>
        Run(() => dashboards.CreateAsync(new DashboardInput(name, description, widgets, null), ct));

    /// <summary>
    /// Wraps every tool body so that only McpException, carrying a message meant for the assistant,
    /// leaves a tool; exceptions not listed below propagate unchanged.
    /// </summary>
    private static async Task<T> Run<T>(Func<Task<T>> action)
    {
        try
        {
            // The await sits inside the try so that exceptions raised after the task starts are
            // caught here too, not only those thrown synchronously when it is created.
            return await action();
        }
        catch (ValidationException ex)
        {
            // Incluye las razones por campo para que el asistente pueda corregir el ajuste.
            throw new McpException($"{ex.Message} {string.Join("; ", ex.Errors.Select(e => $"{e.Key}: {e.Value}"))}");
        }
        catch (MantenedorException ex)
        {
            // Only the exception message is kept, since these messages are written for users.
            throw new McpException(ex.Message);
        }
        catch (DbException ex)
        {
            // The database's own message is prefixed so the assistant can tell engine errors apart
            // from the service's own rules.
            throw new McpException($"La base de datos respondió: {ex.Message}");
        }
    }

    /// <summary>
    /// Connection summary returned by list_connections, with the engine reduced to its name and the
    /// flag that gates sample_rows.
    /// </summary>
    public sealed record ConnectionItem(string Id, string Name, string Engine, IReadOnlyList<string> Schemas, bool AllowSamples);

    /// <summary>
    /// Result of get_table: Catalog is the raw catalog definition, CurrentSettings is null when the
    /// table has no override, and Warnings holds only the warnings that name this table.
    /// </summary>
    public sealed record TableDetail(TableInfo? Catalog, TableOverride? CurrentSettings, IReadOnlyList<string> Warnings);
}
