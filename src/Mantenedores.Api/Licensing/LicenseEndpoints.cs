/*
 * Exposes HTTP endpoints under /api/license for reading and changing the current plan and for
 * choosing which tables the free connection may use. Every route needs an authenticated user, and
 * every route except the plain GET also needs the ManageSecurity policy. Each changing route calls
 * one LicenseService method and then answers with the same PlanResponse from ResponseAsync, so the
 * client gets the refreshed plan right after the change. The table routes load the free
 * connection's full schema through SchemaService to list or check candidates.
 */
using Mantenedores.Api.Auth;
using Mantenedores.Core.Connections;
using Mantenedores.Core.Licensing;
using Mantenedores.Core.Security;
using Mantenedores.Core.Services;

namespace Mantenedores.Api.Licensing;

/// <summary>
/// El plan vigente, editable sin reiniciar el servidor. Cambiar la clave, la
/// prueba o las tablas elegidas es operación de administrador.
/// </summary>
public static class LicenseEndpoints
{
    public static void MapLicense(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/license").RequireAuthorization();
        var manage = Permissions.Policy("ManageSecurity");

        group.MapGet("/", async (LicenseService license, IConnectionStore connections, CancellationToken ct) =>
            await ResponseAsync(license, connections, ct));

        group.MapPut("/", async (KeyRequest body, LicenseService license, IConnectionStore connections, CancellationToken ct) =>
        {
            await license.SetLicenseAsync(body.Key, ct);
            return await ResponseAsync(license, connections, ct);
        }).RequireAuthorization(manage);

        group.MapDelete("/", async (LicenseService license, IConnectionStore connections, CancellationToken ct) =>
        {
            // DELETE reuses SetLicenseAsync with a null key instead of having its own service
            // call.
            await license.SetLicenseAsync(null, ct);
            return await ResponseAsync(license, connections, ct);
        }).RequireAuthorization(manage);

        group.MapPost("/trial", async (LicenseService license, IConnectionStore connections, CancellationToken ct) =>
        {
            await license.StartTrialAsync(ct);
            return await ResponseAsync(license, connections, ct);
        }).RequireAuthorization(manage);

        group.MapGet("/tables", async (LicenseService license, SchemaService schemas, CancellationToken ct) =>
        {
            var status = await license.GetAsync(ct);
            // The pattern is false when Tables is null, so a plan with no table limit, or a
            // missing free connection, returns the stored selection with no candidates. For
            // example, a null limit gives Max 0 and an empty Tables list, while no connection with
            // a limit of 5 gives Max 5.
            if (status.FreeConnection is null || status.Limits.Tables is not int max)
                return new TablesResponse(status.FreeConnection, status.Limits.Tables ?? 0, status.Selection.Tables, []);

            // El universo es lo que la base trae, no lo que el escáner dejó
            // visible: un plan que cubre 100 tablas tiene que poder elegir las
            // 100, no sólo las que el límite actual dejó pasar.
            var schema = (await schemas.GetUnrestrictedContextAsync(status.FreeConnection, ct)).Schema;
            // Matching ignores case, so a stored key still marks its candidate as selected even if
            // the casing differs from PlanAccess.Key.
            var selected = status.Selection.Tables.ToHashSet(StringComparer.OrdinalIgnoreCase);
            return new TablesResponse(
                status.FreeConnection,
                max,
                status.Selection.Tables,
                schema.Tables.OrderBy(t => t.Schema).ThenBy(t => t.Name)
                    .Select(t => new TableCandidate(
                        t.Schema, t.Name, t.Kind.ToString(), t.Label,
                        selected.Contains(PlanAccess.Key(t.Schema, t.Name)), t.ForeignKeys.Count))
                    .ToList());
        }).RequireAuthorization(manage);

        group.MapPost("/tables", async (
            TablesRequest body, LicenseService license, SchemaService schemas,
            IConnectionStore connections, CancellationToken ct) =>
        {
            var status = await license.GetAsync(ct);
            var schema = status.FreeConnection is null ? null
                : (await schemas.GetUnrestrictedContextAsync(status.FreeConnection, ct)).Schema;
            // This set uses the default, case-sensitive comparer, unlike the GET route. With no
            // free connection the schema is null and the set is empty, so the predicate returns
            // false for every requested table.
            var valid = schema?.Tables.Select(t => PlanAccess.Key(t.Schema, t.Name)).ToHashSet()
                        ?? [];
            // A missing Tables list is sent as empty, and valid.Contains is passed as the filter
            // that decides which names count.
            await license.AddFreeTablesAsync(body.Tables ?? [], valid.Contains, ct);
            return await ResponseAsync(license, connections, ct);
        }).RequireAuthorization(manage);
    }

    /// <summary>
    /// Builds the shared reply: the plan status, the active user count, the count of stored
    /// connections and the count of selected tables.
    /// </summary>
    static async Task<PlanResponse> ResponseAsync(
        LicenseService license, IConnectionStore connections, CancellationToken ct)
    {
        var status = await license.GetAsync(ct);
        var users = await license.ActiveUserCountAsync(ct);
        var connectionCount = (await connections.ListAsync(ct)).Count;
        // The table usage counts only the selected tables, not every table in the schema.
        var usage = new Usage(users, connectionCount, status.Selection.Tables.Count);
        // Adds one entry per Feature value, with the first letter lowercased. For example, a name
        // like ExportData becomes exportData, and its value is whether the current limits include
        // it.
        var features = Enum.GetValues<Feature>()
            .ToDictionary(
                f => char.ToLowerInvariant(f.ToString()[0]) + f.ToString()[1..],
                f => status.Limits.Has(f));
        return new PlanResponse(
            status.Plan, status.Source,
            status.License?.Organization, status.License?.Email, status.License?.ExpiresAt,
            status.InGrace, status.GraceUntil, status.LicenseError,
            status.TrialEndsAt, status.TrialAvailable,
            status.Limits, usage,
            status.RequiresBusiness, status.Selection.Tables,
            status.FreeConnection, status.NeedsTableSelection, features);
    }

    public sealed record Usage(int Users, int Connections, int Tables);

    public sealed record PlanResponse(
        Plan Plan, string Source,
        string? Organization, string? Email, DateTimeOffset? ExpiresAt,
        bool InGrace, DateTimeOffset? GraceUntil, string? LicenseError,
        DateTimeOffset? TrialEndsAt, bool TrialAvailable,
        PlanLimits Limits, Usage Usage,
        IReadOnlyList<string> RequiresBusiness,
        IReadOnlyList<string> FreeTables, string? FreeConnection, bool NeedsTableSelection,
        IReadOnlyDictionary<string, bool> Features);

    public sealed record KeyRequest(string? Key);
    public sealed record TablesRequest(List<string>? Tables);

    public sealed record TableCandidate(
        string Schema, string Name, string Kind, string Label, bool Selected, int ForeignKeys);

    /// <summary>
    /// Max is 0 when the plan sets no table limit.
    /// </summary>
    public sealed record TablesResponse(
        string? Connection, int Max, IReadOnlyList<string> Selected,
        IReadOnlyList<TableCandidate> Tables);
}
