/*
 * Exposes a generic CRUD HTTP surface under /api/data/{conn}/{schema}/{table}. It turns route
 * values, query strings, If-Match headers, JSON bodies and multipart forms into calls on
 * CrudService. The row routes identify a row by the whole query string through Key. Listing and
 * export both read paging, sorting, filters, search and cursor through ParseList. Export, both
 * import routes and sample run under the heavy rate-limit policy. Where a feature needs a license,
 * LicenseService is checked before CrudService does that work.
 */
using Mantenedores.Api.Infrastructure;
using Mantenedores.Api.Licensing;
using Mantenedores.Core.Errors;
using Mantenedores.Core.Licensing;
using Mantenedores.Core.Query;
using Mantenedores.Core.Services;
using Mantenedores.Core.Transfer;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Net.Http.Headers;

namespace Mantenedores.Api.Endpoints;

/// <summary>Contrato HTTP del CRUD genérico.</summary>
public static class DataEndpoints
{
    /// <summary>
    /// Query keys with this prefix become contains-style list filters with the prefix stripped, so
    /// "f.name=ana" filters column "name" by "ana".
    /// </summary>
    private const string FilterPrefix = "f.";
    /// <summary>
    /// Keys with this prefix become exact-match values in ParseList, and equality values in the
    /// lookup route.
    /// </summary>
    private const string ExactPrefix = "e.";

    public static void MapData(this IEndpointRouteBuilder app)
    {
        // Every route in the group requires an authenticated caller. The route values are passed
        // to CrudService as they arrive, without checks here.
        var group = app.MapGroup("/api/data/{conn}/{schema}/{table}").RequireAuthorization();

        group.MapGet("/", (string conn, string schema, string table, HttpRequest http,
                CrudService crud, CancellationToken ct) =>
            crud.ListAsync(conn, schema, table, ParseList(http.Query), ct));

        // The row's key is the entire query string, so every query parameter is passed to
        // CrudService as a key value.
        group.MapGet("/row", (string conn, string schema, string table, HttpRequest http,
                CrudService crud, CancellationToken ct) =>
            crud.GetAsync(conn, schema, table, Key(http.Query), ct));

        group.MapPost("/", async (string conn, string schema, string table,
                Dictionary<string, System.Text.Json.JsonElement> body, CrudService crud, CancellationToken ct) =>
            Results.Ok(await crud.CreateAsync(conn, schema, table, body, ct)));

        // The If-Match value is passed as the version the client expects. It is null when the
        // header is absent, empty or "*".
        group.MapPut("/row", (string conn, string schema, string table, HttpRequest http,
                Dictionary<string, System.Text.Json.JsonElement> body, CrudService crud, CancellationToken ct) =>
            crud.UpdateAsync(conn, schema, table, Key(http.Query), body, ct, IfMatch(http)));

        group.MapDelete("/row", async (string conn, string schema, string table, HttpRequest http,
                CrudService crud, CancellationToken ct) =>
        {
            await crud.DeleteAsync(conn, schema, table, Key(http.Query), ct, IfMatch(http));
            return Results.NoContent();
        });

        // The license is checked before the body is read. The body is parsed only when
        // Content-Length is declared and positive; otherwise the action gets a null body.
        group.MapPost("/row/actions/{action}", async (string conn, string schema, string table, string action,
            HttpRequest http, CrudService crud, LicenseService license, CancellationToken ct) =>
        {
            await license.RequireAsync(Feature.Actions, ct);
            Dictionary<string, System.Text.Json.JsonElement>? body = http.ContentLength is > 0
                ? await http.ReadFromJsonAsync<Dictionary<string, System.Text.Json.JsonElement>>(ct) : null;
            return Results.Ok(await crud.ExecuteActionAsync(conn, schema, table, action, Key(http.Query), body, ct));
        });

        group.MapGet("/row/links/{link}", (string conn, string schema, string table, string link,
                HttpRequest http, CrudService crud, CancellationToken ct) =>
            crud.GetLinksAsync(conn, schema, table, Key(http.Query), link, ct));

        // The JSON array in the body holds the link values that UpdateLinksAsync receives for this
        // link.
        group.MapPut("/row/links/{link}", (string conn, string schema, string table, string link,
                HttpRequest http, List<System.Text.Json.JsonElement> values, CrudService crud, CancellationToken ct) =>
            crud.UpdateLinksAsync(conn, schema, table, Key(http.Query), values, link, ct));

        group.MapGet("/row/file/{column}", async (string conn, string schema, string table, string column,
                HttpRequest http, CrudService crud, CancellationToken ct) =>
        {
            // The key comes from a copy of the query string. Removing "download" keeps that
            // display flag out of the key columns, while it is still read from http.Query below.
            var key = Key(http.Query);
            key.Remove("download");
            CrudService.FileContent? file = await crud.GetFileAsync(conn, schema, table, key, column, ct);
            // When GetFileAsync returns null the response is 404.
            if (file is null) return Results.NotFound();
            // Only images and PDFs are served inline, and only when download is not "1". Giving
            // Results.File a file name makes it an attachment, so image/png with download=1 is
            // sent as a download.
            var inline = http.Query["download"] != "1" &&
                         (file.ContentType.StartsWith("image/") || file.ContentType == "application/pdf");
            return inline ? Results.File(file.Content, file.ContentType)
                          : Results.File(file.Content, file.ContentType, file.FileName);
        });

        // Without take the tree request asks for 500 nodes.
        group.MapGet("/tree", (string conn, string schema, string table, string? parent, int? take,
            CrudService crud, CancellationToken ct) =>
            crud.TreeAsync(conn, schema, table, parent, take ?? 500, ct));

        // Exportar: pesado. El archivo se escribe directo a la respuesta.
        group.MapGet("/export", async (string conn, string schema, string table, string? format,
                HttpContext http, CrudService crud, LicenseService license, CancellationToken ct) =>
            {
                // A missing format means CSV, which is the one export format that needs no
                // AllFormats license.
                TransferFormat fmt = TransferFormats.Parse(format ?? "csv");
                if (fmt != TransferFormat.Csv) await license.RequireAsync(Feature.AllFormats, ct);
                ExportPlan plan = await crud.PrepararExportacionAsync(
                    conn, schema, table, ParseList(http.Request.Query), fmt, ct);
                // Headers must be set before the body is written, because writing the body sends
                // them.
                http.Response.ContentType = TransferFormats.ContentType(plan.Format);
                // FileNameStar uses the RFC 5987 encoded form, so file names with non-ASCII
                // characters keep their characters.
                http.Response.Headers[HeaderNames.ContentDisposition] =
                    new ContentDispositionHeaderValue("attachment")
                    {
                        FileNameStar = plan.FileName
                    }.ToString();
                // The invariant culture keeps the row count free of culture-specific formatting.
                http.Response.Headers["X-Total-Count"] = plan.Rows.ToString(
                    System.Globalization.CultureInfo.InvariantCulture);
                await plan.WriteAsync(http.Response.Body, ct);
                // The body is already written by WriteAsync, so Results.Empty adds nothing more to
                // the response.
                return Results.Empty;
            })
            .RequireRateLimiting(RateLimiting.Heavy);

        // Importar: pesado (rate limit). La licencia depende del formato y del modo.
        group.MapPost("/import/preview",
                async (string conn, string schema, string table, HttpRequest http, CrudService crud,
                    CrudOptions options, LicenseService license, CancellationToken ct) =>
                {
                    (IFormFile file, Dictionary<string, string>? mapping, ImportMode mode) =
                        await ReadImportAsync(http, options, ct);
                    // The license check needs the uploaded file name and mode, so it can only run
                    // after the form is read. It still runs before the file stream is opened.
                    await RequireImportPlanAsync(license, file.FileName, mode, ct);
                    await using Stream stream = file.OpenReadStream();
                    ImportResult preview = await crud.PreviewImportAsync(
                        conn, schema, table, stream, TransferFormats.FromFileName(file.FileName), mapping, ct, mode);
                    return Results.Ok(preview);
                })
            .RequireRateLimiting(RateLimiting.Heavy);

        group.MapPost("/import",
                async (string conn, string schema, string table, HttpRequest http, CrudService crud,
                    CrudOptions options, LicenseService license, CancellationToken ct) =>
                {
                    (IFormFile file, Dictionary<string, string>? mapping, ImportMode mode) =
                        await ReadImportAsync(http, options, ct);
                    await RequireImportPlanAsync(license, file.FileName, mode, ct);
                    await using Stream stream = file.OpenReadStream();
                    ImportResult result = await crud.ImportAsync(
                        conn, schema, table, stream, TransferFormats.FromFileName(file.FileName), mapping, ct, mode);
                    // Success means at least one row was imported, or the file had no rows and no
                    // errors. For example, 10 rows that all fail give Imported 0 and return 400
                    // with the result, while an empty file returns 200.
                    return result.Imported > 0 || (result.Errors.Count == 0 && result.TotalRows == 0)
                        ? Results.Ok(result)
                        : Results.Json(result, statusCode: StatusCodes.Status400BadRequest);
                })
            .RequireRateLimiting(RateLimiting.Heavy);

        // Without take the sample holds 1000 rows.
        group.MapGet("/sample", (string conn, string schema, string table, int? take,
                CrudService crud, CancellationToken ct) =>
                crud.SampleAsync(conn, schema, table, take ?? 1000, ct))
            .RequireRateLimiting(RateLimiting.Heavy);

        // FK lookup: '?q=' + exactos 'e.'.
        group.MapGet("/lookup", (string conn, string schema, string table, string? q, int? take, HttpContext http,
                CrudService crud, CancellationToken ct) =>
            crud.LookupAsync(conn, schema, table, q, take ?? 20, ct,
                equals: http.Request.Query
                    .Where(kv => kv.Key.StartsWith(ExactPrefix, StringComparison.Ordinal) && kv.Key.Length > ExactPrefix.Length)
                    .ToDictionary(kv => kv.Key[ExactPrefix.Length..], kv => kv.Value.ToString())));
    }

    /// <summary>
    /// Builds a ListRequest from the query string. Missing values fall back to page 1, page size
    /// 25, an empty sort and no cursor.
    /// </summary>
    private static ListRequest ParseList(IQueryCollection q)
    {
        // Values that are missing or not numeric use the fallback, so "page=abc" gives 1. No range
        // limits are applied here.
        int Int(string name, int fallback) => int.TryParse(q[name], out int value) ? value : fallback;
        string sort = q["sort"].ToString();
        // A repeated key is read through StringValues.ToString, which joins the values with
        // commas, so "f.a=1&f.a=2" gives the filter "1,2".
        var filters = q.Where(kv => kv.Key.StartsWith(FilterPrefix, StringComparison.Ordinal))
            .ToDictionary(kv => kv.Key[FilterPrefix.Length..], kv => kv.Value.ToString());
        return new ListRequest
        {
            Page = Int("page", 1),
            PageSize = Int("pageSize", 25),
            Sort = SortSpec.ParseList(sort),
            Filters = filters,
            Exact = q.Where(kv => kv.Key.StartsWith(ExactPrefix, StringComparison.Ordinal))
                .ToDictionary(kv => kv.Key[ExactPrefix.Length..], kv => kv.Value.ToString()),
            Search = q["q"].ToString(),
            After = q["after"].ToString() is { Length: > 0 } after ? after : null
        };
    }

    /// <summary>Lee el multipart de importación validando el tope de tamaño (el del límite de Kestrel).</summary>
    private static async Task<(IFormFile File, Dictionary<string, string>? Mapping, ImportMode Mode)>
        ReadImportAsync(HttpRequest http, CrudOptions options, CancellationToken ct)
    {
        // Values below 1 are raised to 1 MB. With ImportMaxMegabytes 10, maxBytes is 10485760.
        long maxBytes = Math.Max(1, options.ImportMaxMegabytes) * 1024L * 1024L;
        // Raising the server body limit to maxBytes plus 1 MB leaves room for the multipart
        // boundaries and other form fields. The feature becomes read-only once the body has
        // started to be read, so the limit is changed only while that is still allowed.
        var sizeFeature = http.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>();
        if (sizeFeature is { IsReadOnly: false })
            sizeFeature.MaxRequestBodySize = maxBytes + 1024 * 1024;

        // A form-urlencoded request also passes this check, but it has no files, so it fails below
        // with "falta el archivo".
        if (!http.HasFormContentType)
            throw new ValidationException("file", "envíe el archivo como multipart/form-data");
        IFormCollection form = await http.ReadFormAsync(ct);
        IFormFile file = form.Files["file"] ?? throw new ValidationException("file", "falta el archivo");
        // This check applies the real limit of maxBytes to the file itself, beyond the looser
        // limit on the whole request body.
        if (file.Length > maxBytes)
            throw new ValidationException("file", $"el archivo pesa más de {options.ImportMaxMegabytes} MB (Crud:ImportMaxMegabytes)");

        Dictionary<string, string>? mapping = null;
        string rawMapping = form["mapping"].ToString();
        if (!string.IsNullOrEmpty(rawMapping))
        {
            // The mapping goes from file header to column name. The JSON literal null deserializes
            // to null, so it behaves like no mapping.
            try { mapping = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(rawMapping); }
            catch (System.Text.Json.JsonException)
            { throw new ValidationException("mapping", "debe ser un objeto JSON {\"encabezado\": \"columna\"}"); }
        }

        // An empty mode means Insert. Any other text is matched to ImportMode by name, ignoring
        // case, and text that does not match is rejected.
        string rawMode = form["mode"].ToString();
        ImportMode mode = string.IsNullOrEmpty(rawMode) ? ImportMode.Insert
            : Enum.TryParse(rawMode, ignoreCase: true, out ImportMode parsed) ? parsed
            : throw new ValidationException("mode", "use insert o upsert");

        return (file, mapping, mode);
    }

    /// <summary>Licencia por forma de la importación: formato distinto de CSV y modo upsert.</summary>
    private static async Task RequireImportPlanAsync(
        LicenseService license, string fileName, ImportMode mode, CancellationToken ct)
    {
        // Any import whose file name does not resolve to CSV needs the AllFormats feature. An
        // upsert also needs ImportUpsert. Both preview and import check this before reading the
        // stream.
        if (TransferFormats.FromFileName(fileName) != TransferFormat.Csv)
            await license.RequireAsync(Feature.AllFormats, ct);
        // Upsert needs its own feature on top of any format requirement, so an XLSX upsert checks
        // both.
        if (mode == ImportMode.Upsert)
            await license.RequireAsync(Feature.ImportUpsert, ct);
    }

    /// <summary>
    /// The key lookup ignores case, so a column named "ID" is found from "?id=5". Repeated
    /// parameters are joined with commas.
    /// </summary>
    private static Dictionary<string, string> Key(IQueryCollection q)
        => q.ToDictionary(kv => kv.Key, kv => kv.Value.ToString(), StringComparer.OrdinalIgnoreCase);

    /// <summary>Versión del cliente (If-Match) o null si no se mandó.</summary>
    private static string? IfMatch(HttpRequest http)
    {
        // Turns an If-Match value into a bare version. W/"abc" becomes abc, and "abc" also becomes
        // abc.
        var raw = http.Headers.IfMatch.ToString().Trim();
        if (raw.StartsWith("W/", StringComparison.Ordinal)) raw = raw[2..];
        raw = raw.Trim('"');
        // "*" matches any version, so it is treated the same as no header and skips the version
        // check.
        return raw.Length == 0 || raw == "*" ? null : raw;
    }
}
