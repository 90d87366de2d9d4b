/*
 * Exposes the dashboard HTTP API under /api/dashboards and passes each request on to
 * DashboardService, handing path values and bodies straight to a single service call. The list
 * route flattens each dashboard view into a summary and adds the caller's quota figures. The
 * profiles route checks dashboard access itself before reading profiles from the security store.
 * Widget data and previews are both built on the server from optional From/To strings.
 */
using Mantenedores.Core.Dashboards;
using Mantenedores.Core.Errors;
using Mantenedores.Core.Query;
using Mantenedores.Core.Security;
using Mantenedores.Core.Services;

namespace Mantenedores.Api.Endpoints;

public static class DashboardEndpoints
{
    public static void MapDashboards(this IEndpointRouteBuilder app)
    {
        // RequireAuthorization on the group covers every route mapped below, so none of them can
        // be reached without authentication.
        var group = app.MapGroup("/api/dashboards").RequireAuthorization();

        group.MapGet("/", async (DashboardService dashboards, CancellationToken ct) =>
        {
            var list = await dashboards.ListAsync(ct);
            return new ListResponse(
                list.Items.Select(Summary).ToList(),
                list.CanCreate,
                list.Used,
                list.Limit,
                list.WidgetLimit);
        });

        // Perfiles para seleccionar al compartir — solo se listan cuando el
        // usuario puede crear o editar dashboards.
        group.MapGet("/profiles", async (SchemaService schemas, ISecurityStore security, CancellationToken ct) =>
        {
            var access = await schemas.AccessAsync(ct);
            // Bitwise test that passes when either the Create flag or the Update flag is set; for
            // example, a caller with only Update gets a nonzero result and continues.
            if ((access.Dashboards & (DataOperation.Create | DataOperation.Update)) == 0)
            {
                throw new ForbiddenException("No tiene permiso para crear ni editar dashboards.");
            }

            var profiles = await security.ListProfilesAsync(ct);
            // Sorting by name gives the picker a stable order, and only Id and Name are returned.
            return profiles.OrderBy(p => p.Name).Select(p => new ProfileOption(p.Id, p.Name));
        });

        group.MapGet("/{id}", (string id, DashboardService dashboards, CancellationToken ct) =>
            dashboards.GetAsync(id, ct));

        group.MapPost("/", (DashboardInput body, DashboardService dashboards, CancellationToken ct) =>
            dashboards.CreateAsync(body, ct));

        group.MapPut("/{id}", (string id, DashboardInput body, DashboardService dashboards, CancellationToken ct) =>
            dashboards.UpdateAsync(id, body, ct));

        group.MapDelete("/{id}", async (string id, DashboardService dashboards, CancellationToken ct) =>
        {
            await dashboards.DeleteAsync(id, ct);
            // Answers 204 with no body once DeleteAsync has completed.
            return Results.NoContent();
        });

        // Datos de un widget: se resuelven en el servidor.
        group.MapPost("/{id}/widgets/{widget}/data", (
            string id, string widget, DataRequest? body, DashboardService dashboards, CancellationToken ct) =>
            dashboards.WidgetDataAsync(id, widget, body?.From, body?.To, ct));

        // The widget definition arrives in the body rather than from a stored dashboard, so this
        // route takes no dashboard id.
        group.MapPost("/preview", (PreviewRequest body, DashboardService dashboards, CancellationToken ct) =>
            dashboards.PreviewAsync(body.Widget, body.From, body.To, ct));
    }

    /// <summary>
    /// Shared is true when the dashboard has at least one share (two shares give true), and Widgets
    /// carries only the widget count.
    /// </summary>
    private static DashboardSummary Summary(DashboardView v) => new(
        v.Dashboard.Id,
        v.Dashboard.Name,
        v.Dashboard.Description,
        v.Dashboard.Owner,
        v.Dashboard.Widgets.Count,
        v.Dashboard.UpdatedAt,
        Shared: v.Dashboard.Shares.Count > 0,
        v.CanEdit,
        v.CanDelete,
        v.CanShare,
        Locked: v.Locked,
        IsPublic: v.IsPublic);

    public sealed record DashboardSummary(
        string Id, string Name, string? Description, string Owner, int Widgets,
        DateTimeOffset UpdatedAt, bool Shared, bool CanEdit, bool CanDelete, bool CanShare, bool Locked,
        bool IsPublic);

    public sealed record ListResponse(
        IReadOnlyList<DashboardSummary> Items, bool CanCreate, int Used, int? Limit, int WidgetLimit);

    public sealed record DataRequest(string? From, string? To);

    public sealed record ProfileOption(string Id, string Name);

    public sealed record PreviewRequest(DashboardWidget Widget, string? From, string? To);
}
