/*
 * Serves a read-only OData v4 feed under /odata/{conn}, made of a service document, a CSDL
 * $metadata document and one paged JSON feed per entity set. Every handler first calls SetsAsync,
 * which checks the license and rebuilds the entity sets from the connection's schema context, so
 * all three routes see the same set and property names. FeedAsync maps $select, $orderby, $top,
 * $skip and $skiptoken onto CrudService.FeedAsync and emits a nextLink while rows remain. Value
 * converts each raw row value to fit the EDM type that EdmType advertised in the metadata.
 */
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Xml;
using Mantenedores.Api.Licensing;
using Mantenedores.Core.Errors;
using Mantenedores.Core.Licensing;
using Mantenedores.Core.Query;
using Mantenedores.Core.Schema;
using Mantenedores.Core.Services;

namespace Mantenedores.Api.Endpoints;

/// <summary>
/// Feed OData de solo lectura para Power BI, derivado de las mismas tablas y reglas de
/// permisos del resto de la API.
/// </summary>
public static partial class ODataEndpoints
{
    /// <summary>
    /// Qualifies each EntityType in $metadata as "{Namespace}.{set name}" in the EntityContainer.
    /// </summary>
    private const string Namespace = "Velnebex";

    // No se aceptan: ignorarlos entregaría un resultado que parece cuadrar y no lo hace.
    private static readonly string[] Unsupported =
        ["$filter", "$expand", "$apply", "$search", "$compute", "$count", "$levels"];

    public static void MapOData(this IEndpointRouteBuilder app)
    {
        // Every route in the group requires an authenticated caller, and the {conn} segment is
        // passed to each handler.
        var group = app.MapGroup("/odata/{conn}").RequireAuthorization();
        group.MapGet("/", ServiceAsync);
        group.MapGet("/$metadata", MetadataAsync);
        // The literal "$metadata" route ranks above this parameter route in ASP.NET Core routing,
        // so "$metadata" never reaches FeedAsync as a set name.
        group.MapGet("/{set}", FeedAsync);
    }

    /// <summary>
    /// Name is the OData identifier exposed to clients, while Table keeps the real schema and table
    /// used for the query.
    /// </summary>
    private sealed record EntitySet(string Name, TableInfo Table,
        IReadOnlyList<Prop> Props);
    /// <summary>
    /// Source is the key read from each row: the real column name, or "label column + suffix" for a
    /// label bridge. Column is null only for bridges, which makes them unsortable and never part of
    /// the key.
    /// </summary>
    private sealed record Prop(string Name, string Source, string EdmType, bool Nullable,
        ColumnInfo Column);

    /// <summary>
    /// Los conjuntos de entidades: las tablas exportables, con sus columnas seleccionables
    /// y un puente "__label" por cada FK con etiqueta.
    /// </summary>
    private static async Task<IReadOnlyList<EntitySet>> SetsAsync(string conn,
        SchemaService schemas, LicenseService license, CancellationToken ct)
    {
        // The license check comes first, so every OData request, including the service document,
        // fails without the feature before the schema is read.
        await license.RequireAsync(Feature.Ai, ct);
        var ctx = await schemas.GetContextAsync(conn, ct);
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sets = new List<EntitySet>();
        // Sorting by schema and then name gives Unique the same input order on every request, so a
        // renamed duplicate such as "ventas_2" stays bound to the same table while the schema is
        // unchanged.
        foreach (var table in ctx.Schema.Tables.Where(t => t.CanExport)
                                               .OrderBy(t => t.Schema)
                                               .ThenBy(t => t.Name))
        {
            var props = new List<Prop>();
            // Property names are deduplicated per table and case-insensitively, matching the
            // lookups in Select and OrderBy.
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in table.Columns.Where(c => c.IsSelectable && !c.IsFile))
            {
                props.Add(new Prop(Unique(Identifier(c.Name), taken), c.Name,
                    EdmType(c), c.IsNullable && !c.IsPrimaryKey, c));
            }
            // La etiqueta de cada FK viaja como puente propio ("Name__label").
            foreach (var (fk, _, _) in QueryBuilder.LabeledForeignKeys(ctx.LabelSchema, table))
            {
                var name = fk.LabelColumn + QueryBuilder.LabelSuffix;
                // Bridges are always typed as nullable strings and appended after the real
                // columns, so a clashing name gets the suffix, not the column.
                props.Add(new Prop(Unique(Identifier(name), taken), name, "Edm.String", true, null));
            }
            // A table with nothing to expose is left out, so every set has at least one property
            // for the key fallback in MetadataAsync.
            if (props.Count == 0) continue;
            sets.Add(new EntitySet(Unique(Identifier($"{table.Schema}_{table.Name}"), used),
                table, props));
        }
        return sets;
    }

    private static async Task<IResult> ServiceAsync(string conn, HttpRequest req,
        SchemaService schemas, LicenseService license, CancellationToken ct)
    {
        var sets = await SetsAsync(conn, schemas, license, ct);
        var body = new Dictionary<string, object?>
        {
            ["@odata.context"] = Base(req, conn) + "/$metadata",
            ["value"] = sets.Select(s => new Dictionary<string, object?>
            {
                ["name"] = s.Name,
                ["kind"] = "EntitySet",
                ["url"] = s.Name,
            }).ToList()
        };
        // Each url is relative to the context URL's base, so it resolves to /odata/{conn}/{set}.
        return Json(body);
    }

    private static async Task<IResult> MetadataAsync(string conn, SchemaService schemas,
        LicenseService license, CancellationToken ct)
    {
        var sets = await SetsAsync(conn, schemas, license, ct);
        var sb = new StringBuilder();
        using (var xml = XmlWriter.Create(sb, new XmlWriterSettings
        {
            Indent = true, OmitXmlDeclaration = false, Encoding = Encoding.UTF8
        }))
        {
            xml.WriteStartElement("edmx", "Edmx", "http://docs.oasis-open.org/odata/ns/edmx");
            xml.WriteAttributeString("Version", "4.0");

            xml.WriteStartElement("edmx", "DataServices", "http://docs.oasis-open.org/odata/ns/edmx");
            xml.WriteStartElement("Schema", "http://docs.oasis-open.org/odata/ns/edm");
            xml.WriteAttributeString("Namespace", Namespace);

            foreach (var s in sets)
            {
                xml.WriteStartElement("EntityType", "http://docs.oasis-open.org/odata/ns/edm");
                xml.WriteAttributeString("Name", s.Name);
                // Clave: la PK real; sin ella, la primera propiedad.
                var keys = s.Props.Where(p => p.Column?.IsPrimaryKey == true).ToList();
                // This cannot fail, because SetsAsync skips sets without properties. A fallback
                // key may be a nullable column or a bridge, so its Property is still marked
                // Nullable="false" below.
                if (keys.Count == 0) keys = [s.Props[0]];
                xml.WriteStartElement("Key", "http://docs.oasis-open.org/odata/ns/edm");
                foreach (var p in keys)
                {
                    xml.WriteStartElement("PropertyRef", "http://docs.oasis-open.org/odata/ns/edm");
                    xml.WriteAttributeString("Name", p.Name);
                    xml.WriteEndElement();
                }
                xml.WriteEndElement();
                foreach (var p in s.Props)
                {
                    xml.WriteStartElement("Property", "http://docs.oasis-open.org/odata/ns/edm");
                    xml.WriteAttributeString("Name", p.Name);
                    xml.WriteAttributeString("Type", p.EdmType);
                    if (!p.Nullable || keys.Contains(p))
                        xml.WriteAttributeString("Nullable", "false");
                    // A decimal column carries no fixed scale here, so it is declared variable to
                    // accept any number of fraction digits.
                    if (p.EdmType == "Edm.Decimal")
                        xml.WriteAttributeString("Scale", "variable");
                    xml.WriteEndElement();
                }
                xml.WriteEndElement();
            }

            xml.WriteStartElement("EntityContainer", "http://docs.oasis-open.org/odata/ns/edm");
            xml.WriteAttributeString("Name", "Container");
            foreach (var s in sets)
            {
                xml.WriteStartElement("EntitySet", "http://docs.oasis-open.org/odata/ns/edm");
                xml.WriteAttributeString("Name", s.Name);
                xml.WriteAttributeString("EntityType", $"{Namespace}.{s.Name}");
                xml.WriteEndElement();
            }
            xml.WriteEndElement();

            xml.WriteEndElement(); // Schema
            xml.WriteEndElement(); // DataServices
            xml.WriteEndElement(); // Edmx
        }
        // El XmlWriter sobre un StringBuilder declara utf-16, pero la respuesta sale en utf-8.
        var text = sb.ToString().Replace("encoding=\"utf-16\"", "encoding=\"utf-8\"");
        return Results.Text(text, "application/xml", Encoding.UTF8);
    }

    private static async Task<IResult> FeedAsync(string conn, string set,
        HttpRequest req, SchemaService schemas, CrudService crud, LicenseService license,
        CancellationToken ct)
    {
        // The check runs before the license and schema are read, so an unsupported option returns
        // 501 even for an unknown set.
        foreach (var unsupported in Unsupported)
        {
            if (req.Query.ContainsKey(unsupported))
                return Error(StatusCodes.Status501NotImplemented, "NotImplemented",
                    $"{unsupported} no está disponible: filtre y cuente en Power BI.");
        }

        var sets = await SetsAsync(conn, schemas, license, ct);
        // Set names match case-insensitively. An unknown name becomes a NotFoundException, which
        // is thrown and not returned as an OData error body.
        var es = sets.FirstOrDefault(s => string.Equals(s.Name, set, StringComparison.OrdinalIgnoreCase))
                 ?? throw new NotFoundException($"La tabla '{set}' no existe en el feed de '{conn}'.");

        // $skiptoken takes precedence over $skip. Long rejects signs and blanks, so "-5" falls
        // back to the next option and finally to 0.
        var skip = Long(req, "$skiptoken") ?? Long(req, "$skip") ?? 0;
        var top = Long(req, "$top");
        // $top is capped at CrudService.MaxFeedRows, and a missing $top requests a full page.
        var take = (int)Math.Min(top ?? CrudService.MaxFeedRows, CrudService.MaxFeedRows);
        var props = Select(es, req.Query["$select"].ToString());
        var sort = OrderBy(es, req.Query["$orderby"].ToString());

        var (_, rows) = await crud.FeedAsync(conn, es.Table.Schema, es.Table.Name,
            skip, Math.Max(take, 1), sort, ct);

        var body = new Dictionary<string, object?>
        {
            ["@odata.context"] = Base(req, conn) + "/$metadata#" + es.Name +
                                 (props.Count < es.Props.Count
                                     ? "(" + string.Join(",", props.Select(p => p.Name)) + ")"
                                     : ""),
            ["value"] = top == 0 ? new List<Dictionary<string, object?>>()
                : rows.Select(r => props.ToDictionary(p => p.Name,
                    p => Value(p, r.TryGetValue(p.Source, out var v) ? v : null)))
                .ToList()
        };
        // Página completa y $top sin agotar: nextLink conserva la consulta y avanza el $skiptoken.
        var remaining = top is null ? long.MaxValue : top.Value - rows.Count;
        // Worked case with take 20, $skip=10 and $top=50: a full page of 20 leaves remaining 30,
        // so nextLink carries $skiptoken=30 and $top=30. A short page means the data ran out, so
        // no link is added.
        if (rows.Count == take && take > 0 && remaining > 0)
        {
            var keep = new List<string>();
            foreach (var kv in req.Query)
                if (kv.Key is not ("$skip" or "$skiptoken" or "$top"))
                    keep.Add(Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value.ToString()));
            keep.Add($"$skiptoken={skip + rows.Count}");
            if (top is not null) keep.Add($"$top={remaining}");
            body["@odata.nextLink"] = $"{Base(req, conn)}/{es.Name}?{string.Join("&", keep)}";
        }
        return Json(body);
    }

    private static List<Prop> Select(EntitySet es, string select)
    {
        // A copy is returned, and with no selection all properties appear in metadata order.
        if (string.IsNullOrWhiteSpace(select) || select.Trim() == "*") return [.. es.Props];
        var picked = new List<Prop>();
        // Picked properties keep the order written in the request, and that order becomes the key
        // order of each JSON row.
        foreach (var raw in select.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var p = es.Props.FirstOrDefault(x => string.Equals(x.Name, raw, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ValidationException("$select", $"'{raw}' no es una propiedad de {es.Name}");
            // A property named twice (in any case) is listed once.
            if (!picked.Contains(p)) picked.Add(p);
        }
        return picked;
    }

    private static List<SortSpec> OrderBy(EntitySet es, string orderBy)
    {
        var sort = new List<SortSpec>();
        // An empty $orderby splits into nothing, so the sort list is empty.
        foreach (var raw in orderBy.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var bits = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var p = es.Props.FirstOrDefault(x => string.Equals(x.Name, bits[0], StringComparison.OrdinalIgnoreCase));
            // Label bridges have no Column, so they are rejected here together with unknown names.
            if (p?.Column is null)
                throw new ValidationException("$orderby", $"no se puede ordenar por '{bits[0]}'");
            // Only a second token of "desc" (any case) sorts descending; "asc", other words and
            // extra tokens mean ascending. The sort uses the real column name, not the identifier.
            sort.Add(new SortSpec(p.Column.Name,
                bits.Length > 1 && bits[1].Equals("desc", StringComparison.OrdinalIgnoreCase)));
        }
        return sort;
    }

    /// <summary>
    /// Tipo EDM de cada columna; los números demasiado grandes viajan como texto.
    /// </summary>
    private static string EdmType(ColumnInfo c) => c.Type switch
    {
        LogicalType.Integer => c.IsLargeNumber ? "Edm.String" : "Edm.Int64",
        LogicalType.Decimal => c.IsLargeNumber ? "Edm.String" : "Edm.Decimal",
        LogicalType.Boolean => "Edm.Boolean",
        LogicalType.Date => "Edm.Date",
        LogicalType.DateTime => "Edm.DateTimeOffset",
        LogicalType.Time => "Edm.TimeOfDay",
        LogicalType.Uuid => "Edm.Guid",
        _ => "Edm.String",
    };

    private static object? Value(Prop p, object? v)
    {
        if (v is null || v is DBNull) return null;
        return p.EdmType switch
        {
            "Edm.DateTimeOffset" when v is DateTimeOffset dto => dto,
            "Edm.DateTimeOffset" when v is DateTime dt =>
                new DateTimeOffset(DateTime.SpecifyKind(dt,
                    dt.Kind == DateTimeKind.Local ? DateTimeKind.Local : DateTimeKind.Utc)),
            "Edm.DateTimeOffset" => v.ToString(),
            // Las columnas sin tipo pueden llegar como JsonElement.
            "Edm.String" => v is string s ? s :
                v is JsonElement je ? (je.ValueKind == JsonValueKind.String ? je.GetString() : je.GetRawText()) :
                v is System.Collections.IEnumerable e ? JsonSerializer.Serialize(e) :
                v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : v.ToString(),
            _ => v,
        };
    }

    private static string Base(HttpRequest r, string conn) =>
        $"{r.Scheme}://{r.Host}{r.PathBase}/odata/{Uri.EscapeDataString(conn)}";

    private static long? Long(HttpRequest r, string name) =>
        r.Query.TryGetValue(name, out var v) && long.TryParse(v.ToString(), NumberStyles.None,
            CultureInfo.InvariantCulture, out var n) ? n : null;

    private static IResult Json(object body) =>
        Results.Text(JsonSerializer.Serialize(body), "application/json;odata.metadata=minimal;charset=utf-8",
            Encoding.UTF8);

    private static IResult Error(int status, string code, string message) =>
        Results.Text(JsonSerializer.Serialize(new { error = new { code, message } }),
            "application/json;charset=utf-8", Encoding.UTF8, status);

    // Los identificadores OData admiten letras, dígitos y '_'; los acentos se quitan.
    [GeneratedRegex(@"[^\p{L}\p{Mn}0-9_]+")]
    private static partial Regex NotIdentifier();

    private static string Identifier(string s)
    {
        // FormD splits an accented letter into its base letter and a combining mark. The regex
        // keeps marks and swaps other runs, such as spaces, for "_", and then the marks are
        // removed. For example, "Año fiscal" becomes "Ano_fiscal".
        var clean = NotIdentifier().Replace(s.Normalize(NormalizationForm.FormD), "_").Trim('_');
        clean = string.Concat(clean.Where(ch =>
            CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark));
        // An empty result becomes "_", and a leading digit gets a prefix, so "1er" becomes "_1er".
        if (clean.Length == 0 || char.IsDigit(clean[0])) clean = "_" + clean;
        return clean.Length <= 128 ? clean : clean[..128];
    }

    private static string Unique(string name, HashSet<string> used)
    {
        var candidate = name;
        // Suffixes are always built from the base name. For example, "Nombre", "nombre" and
        // "NOMBRE" become "Nombre", "nombre_2" and "nombre_3", because the set ignores case.
        for (var n = 2; !used.Add(candidate); n++) candidate = $"{name}_{n}";
        return candidate;
    }
}
