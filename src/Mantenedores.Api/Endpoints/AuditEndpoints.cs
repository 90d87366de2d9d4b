using System.Globalization;
using Mantenedores.Api.Auth;
using Mantenedores.Api.Infrastructure;
using Mantenedores.Api.Licensing;
using Mantenedores.Core.Audit;
using Mantenedores.Core.Errors;
using Mantenedores.Core.Licensing;
using Mantenedores.Core.Security;
using Mantenedores.Core.Services;
using Mantenedores.Core.Transfer;
using Microsoft.Net.Http.Headers;

namespace Mantenedores.Api.Endpoints;

/// <summary>
/// Historial de cambios de los datos. Leerlo exige la política de ver auditoría y, para quien no
/// tiene acceso sin restricciones, se acota a las tablas de auditoría disponibles. Las entradas se
/// envían recortadas a la visibilidad de quien mira.
/// </summary>
public static class AuditEndpoints
{
    public static void MapAudit(this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/audit", async (HttpRequest req, AuditService audit, HttpAccessContext access,
            CrudService crud, SchemaService schemas, LicenseService license, CancellationToken ct) =>
        {
            var user = await access.CurrentAsync(ct);
            // El plan limita hasta cuándo se consulta. La ventana se recorta ANTES de paginar,
            // para que el total no cuente nada fuera de ella.
            var query = AuditAccess.Restrict(
                await WithinPlanAsync(Parse(req.Query), license, ct),
                user,
                user.Unrestricted ? [] : await audit.Store.TablesAsync(ct));
            var page = await audit.Store.QueryAsync(query, ct);
            // `Mask` recorta cada entrada a lo que el usuario puede ver. Las que quedan vacías
            // para un usuario con restricciones se omiten de la página. Un usuario sin
            // restricciones lo ve todo.
            var entries = page.Entries
                .Select(e => AuditAccess.Mask(e, user))
                .Where(e => user.Unrestricted || !AuditAccess.IsEmptyForUser(e))
                .ToList();
            // Labels are resolved only for the entries that survived masking.
            var labels = await AuditLabels.ForAsync(entries, crud, schemas, ct);
            // Total and paging come from the store before masking, so a restricted user may get
            // fewer entries than PageSize while Total still counts the omitted ones.
            return new AuditPageResponse(
                entries.Select(e => new AuditEntryResponse(e, labels.GetValueOrDefault(e.Id))).ToList(),
                page.Total, page.Page, page.PageSize);
        }).RequireAuthorization(Permissions.Policy(Permissions.ViewAudit));

        // El volcado recorre la misma lectura enmascarada por página, con tope de filas, y los
        // valores pasan a texto. Se escribe por flujo, con el formato pedido y las cabeceras en el
        // idioma del cliente.
        app.MapGet("/api/audit/export", async (HttpContext http, string? format, AuditService audit,
                HttpAccessContext access, CrudService crud, SchemaService schemas,
                Microsoft.Extensions.Configuration.IConfiguration config, LicenseService license,
                CancellationToken ct) =>
            {
                // Exportar en un formato distinto de CSV es una característica del plan y se
                // exige ANTES de abrir el flujo.
                var fmt = TransferFormats.Parse(format ?? "csv");
                // CSV needs no plan feature. The check runs before the content type or disposition
                // headers are set.
                if (fmt != TransferFormat.Csv)
                {
                    await license.RequireAsync(Feature.AllFormats, ct);
                }

                var user = await access.CurrentAsync(ct);
                var query = AuditAccess.Restrict(
                        await WithinPlanAsync(Parse(http.Request.Query), license, ct),
                        user,
                        user.Unrestricted ? [] : await audit.Store.TablesAsync(ct))
                    with
                {
                    // The export never reads page.Total; it pages until a short or empty page
                    // instead.
                    CountTotal = false,
                    PageSize = AuditQuery.MaxPageSize,
                };
                var max = config.GetValue("Audit:ExportMaxRows", DefaultExportMax);
                // This one language picks the column headers, the operation names and the file
                // name.
                var lang = ServerText.Language(http.Request.Headers.AcceptLanguage.ToString());
                var headers = AuditLabels.Headers(lang);

                http.Response.ContentType = TransferFormats.ContentType(fmt);
                http.Response.Headers[HeaderNames.ContentDisposition] =
                    new ContentDispositionHeaderValue("attachment")
                    {
                        FileNameStar = $"{ServerText.Pick(lang, "auditoria", "audit", "audit")}-{DateTime.UtcNow:yyyyMMdd-HHmm}.{TransferFormats.Extension(fmt)}"
                    }.ToString();

                // await using disposes the writer even if a later step throws.
                await using var writer = TableWriter.Create(fmt, http.Response.Body, "auditoria");
                await writer.WriteHeaderAsync(headers, ct);

                var written = 0;
                // Stops once max rows are written; the Take below trims the last page so the file
                // never holds more than max rows.
                for (var p = 1; written < max; p++)
                {
                    var page = await audit.Store.QueryAsync(query with { Page = p }, ct);
                    if (page.Entries.Count == 0)
                    {
                        break;
                    }
                    var entries = page.Entries.Select(e => AuditAccess.Mask(e, user))
                        .Where(e => user.Unrestricted || !AuditAccess.IsEmptyForUser(e)).ToList();
                    var labels = await AuditLabels.ForAsync(entries, crud, schemas, ct);
                    foreach (var e in entries.Take(max - written))
                    {
                        var ch = labels.GetValueOrDefault(e.Id);
                        await writer.WriteRowAsync(
                            new object?[]
                            {
                                e.At.UtcDateTime, e.User, ServerText.Operation(e.Operation, lang), e.Connection, e.Schema,
                                e.Table, e.RowKey is null ? null : AuditLabels.KeyText(e.RowKey),
                                AuditLabels.ValuesText(e.OldValues, ch), AuditLabels.ValuesText(e.NewValues, ch),
                            }, ct);
                        written++;
                    }
                    // Compares the store's unmasked count, not the rows kept after masking, so a
                    // page thinned by masking does not end the export early.
                    if (page.Entries.Count < query.PageSize)
                    {
                        break;
                    }
                }
                await writer.CompleteAsync(ct);
                // The body has already been streamed, so nothing more is written.
                return Results.Empty;
            })
            .RequireAuthorization(Permissions.Policy(Permissions.ViewAudit))
            .RequireRateLimiting(RateLimiting.Heavy);
    }

    /// <summary>
    /// Acota la ventana de consulta a los días del historial que el plan permite. Se aplica
    /// reescribiendo el FILTRO (no ocultando filas en la respuesta), así la paginación y el total
    /// no cuentan nada fuera de la ventana. Si el cliente pidió un rango más amplio, manda el del
    /// plan; si pidió uno más estrecho, se respeta ese.
    /// </summary>
    private static async Task<AuditQuery> WithinPlanAsync(AuditQuery query, LicenseService license, CancellationToken ct)
    {
        var plan = await license.GetAsync(ct);
        // A plan with no AuditDays limit leaves the query unchanged.
        if (plan.Limits.AuditDays is not { } days)
        {
            return query;
        }
        var since = DateTimeOffset.UtcNow.AddDays(-days);
        // With AuditDays = 30, a missing From or one older than now minus 30 days becomes now
        // minus 30 days, while a later From is kept. To is left as sent.
        return query.From is null || query.From < since ? query with { From = since } : query;
    }

    /// <summary>
    /// Lee el filtro de la query string. Los criterios de campo (`k.&lt;columna&gt;`) acotan a un
    /// registro por su clave lógica, exacta. Una fecha mal formada se rechaza como <see cref="ValidationException"/>
    /// en lugar de ignorarse: el cliente no distingue un parámetro aceptado y vacío de otro descartado.
    /// </summary>
    private static AuditQuery Parse(IQueryCollection q)
    {
        // Missing, empty or whitespace-only parameters all read as absent, and present values are
        // trimmed.
        string? Get(string name) => q.TryGetValue(name, out var v) && !string.IsNullOrWhiteSpace(v) ? v.ToString().Trim() : null;
        DateTimeOffset? Date(string name)
        {
            var raw = Get(name);
            // AssumeUniversal reads a date with no offset as UTC.
            return raw is null ? null
                : DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) ? d
                : throw new ValidationException(name, "fecha inválida");
        }

        var opRaw = Get("op");
        AuditOperation? op = opRaw is null ? null
            : Enum.TryParse<AuditOperation>(opRaw, true, out var o) ? o
            : throw new ValidationException("op", "operación desconocida");

        // A bare "k." has no column name and is skipped. The column is whatever follows the
        // prefix, matched ordinally.
        var keys = q
            .Where(kv => kv.Key.StartsWith("k.", StringComparison.Ordinal) && kv.Key.Length > 2)
            .Select(kv => new KeyValuePair<string, string>(kv.Key[2..], kv.Value.ToString())).ToList();

        return new AuditQuery
        {
            Connection = Get("conn")?.ToLowerInvariant(),
            Schema = Get("schema"),
            Table = Get("table"),
            User = Get("user"),
            Operation = op,
            From = Date("from"),
            To = Date("to"),
            RowKey = keys.Count > 0 ? AuditValues.Key(keys) : null,
            Page = int.TryParse(Get("page"), out var p) ? p : 1,
            PageSize = int.TryParse(Get("pageSize"), out var ps) ? ps : 50,
        };
    }

    /// <summary>
    /// Row cap used when Audit:ExportMaxRows is not configured.
    /// </summary>
    public const int DefaultExportMax = 100000;
}

/// <summary>
/// Una entrada del historial, identificada por su `id` de auditoría.
/// </summary>
public sealed record AuditEntryResponse(
    long Id,
    DateTimeOffset At,
    string? User,
    string Connection,
    string Schema,
    string Table,
    AuditOperation Operation,
    string? RowKey,
    string? OldValues,
    string? NewValues,
    // Los textos legibles de las columnas de referencia, resueltos en el servidor:
    // columna → (valor → texto).
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? Labels)
{
    public AuditEntryResponse(AuditEntry e, IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? labels)
        : this(e.Id, e.At, e.User, e.Connection, e.Schema, e.Table, e.Operation, e.RowKey, e.OldValues, e.NewValues,
            labels) { }
}
