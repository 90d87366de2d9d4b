/*
 * Exercises row export and import through the data routes. CSV is allowed on the free plan, while
 * other formats, column mappings and upsert need Pro, which the tests unlock with the trial. Row
 * and size caps are set through Crud configuration when each ApiApp is built. Exported files are
 * parsed back with TransferFormats.Read, so one row check serves every format.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Mantenedores.Core.Services;
using Mantenedores.Core.Transfer;
using static Mantenedores.Tests.Api.ApiApp;

namespace Mantenedores.Tests.Api;

/// <summary>Exportar e importar filas por la API, en CSV (Gratis) y en los demás formatos (Pro, con la prueba).</summary>
public sealed class TransferApiTests
{
    /// <summary>
    /// pedido has a foreign key to cliente, so its export gains a cliente_id__label column holding
    /// the client's name.
    /// </summary>
    public const string Seed = """
        CREATE TABLE cliente (id int PRIMARY KEY, nombre varchar(50) NOT NULL);
        CREATE TABLE pedido (id int PRIMARY KEY, cliente_id int, total numeric(10,2), nota varchar(100),
            FOREIGN KEY (cliente_id) REFERENCES cliente(id));
        INSERT INTO cliente VALUES (1, 'Ana'), (2, 'Beto');
        INSERT INTO pedido VALUES (1, 1, 10.50, 'uno'), (2, 2, 20, 'dos'), (3, 1, 30, 'tres');
        """;

    [Theory]
    [InlineData("Postgres")]
    [InlineData("MySql")]
    public async Task Export_writes_visible_columns_and_their_labels_csv_on_free_other_formats_with_pro(string engine)
    {
        await using var db = await TestDatabase.CreateAsync(engine, Seed);
        // With ExportMaxRows set to 2 and three pedido rows, an unfiltered export is refused with
        // 422 naming that setting.
        await using var app = new ApiApp(new() { ["Crud:ExportMaxRows"] = "2" });
        var client = await app.LoginAsync();
        await ApiApp.AddConnectionAsync(client, db);
        (await client.PutAsJsonAsync($"/api/meta/demo/overrides/{db.Schema}/pedido",
            new { columns = new { nota = new { hidden = true } } })).EnsureSuccessStatusCode();
        var url = $"/api/data/demo/{db.Schema}/pedido/export";

        // Tres filas pasan del tope de 2; filtradas a dos, salen. Sin ?format= es CSV.
        var over = await client.GetAsync(url);
        Assert.Equal(HttpStatusCode.UnprocessableEntity, over.StatusCode);
        Assert.Contains("Crud:ExportMaxRows", await over.Content.ReadAsStringAsync());
        // The filter e.cliente_id=1 keeps pedidos 1 and 3, which fits under the cap, and
        // X-Total-Count reports 2.
        var res = await client.GetAsync(url + "?e.cliente_id=1");
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        Assert.Equal("2", res.Headers.GetValues("X-Total-Count").Single());
        Assert.Contains("pedido.csv", res.Content.Headers.ContentDisposition!.ToString());
        AssertRows(await ReadAsync(res, TransferFormat.Csv));

        // Before the trial, any format other than CSV is refused with 403.
        var gated = await client.GetAsync(url + "?format=xlsx&e.cliente_id=1");
        Assert.Equal(HttpStatusCode.Forbidden, gated.StatusCode);
        Assert.Contains("plan Pro", await gated.Content.ReadAsStringAsync());

        await StartTrialAsync(client);
        foreach (var format in new[] { TransferFormat.Xlsx, TransferFormat.Json, TransferFormat.Xml })
        {
            res = await client.GetAsync($"{url}?format={format}&e.cliente_id=1");
            // Each response's content type must match TransferFormats.ContentType for the
            // requested format.
            Assert.Equal(TransferFormats.ContentType(format), res.Content.Headers.ContentType!.ToString());
            AssertRows(await ReadAsync(res, format));
        }

        static void AssertRows(ImportFile file)
        {
            // The hidden nota is left out and the label column follows its key column. Totals come
            // from numeric(10,2), so pedido 1 reads "1,1,Ana,10.50" and pedido 3 reads
            // "3,1,Ana,30.00".
            Assert.Equal(["id", "cliente_id", "cliente_id__label", "total"], file.Headers);
            Assert.Equal(["1,1,Ana,10.50", "3,1,Ana,30.00"], file.Rows.Select(r => string.Join(",", file.Headers.Select(h => r[h]))));
        }
    }

    [Theory]
    [InlineData("Postgres")]
    [InlineData("MySql")]
    public async Task Import_previews_without_writing_inserts_on_free_and_upserts_other_formats_with_pro(string engine)
    {
        await using var db = await TestDatabase.CreateAsync(engine, Seed);
        await using var app = new ApiApp();
        var client = await app.LoginAsync();
        await ApiApp.AddConnectionAsync(client, db);
        var url = $"/api/data/demo/{db.Schema}/pedido";
        // The second data row carries "x" as cliente_id, and the third has an empty total.
        const string csv = "id,cliente_id,total,nota\r\n4,1,5.5,cuatro\r\n5,x,1,cinco\r\n6,2,,seis\r\n";

        var preview = await client.PostAsync(url + "/import/preview", Form("pedidos.csv", csv));
        Assert.Equal(HttpStatusCode.OK, preview.StatusCode);
        var result = await preview.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal((3, 2, 0), (result.GetProperty("totalRows").GetInt32(), result.GetProperty("validRows").GetInt32(), result.GetProperty("imported").GetInt32()));
        var error = Assert.Single(result.GetProperty("errors").EnumerateArray());
        Assert.Equal((2, "cliente_id", "x"), (error.GetProperty("line").GetInt32(), error.GetProperty("column").GetString(), error.GetProperty("value").GetString()));
        Assert.Equal(3, await TotalAsync(client, url));

        // The real import creates the two valid rows (4 and 6) and skips the bad one, taking the
        // total to 5. The audit lists them as id=6 then id=4.
        result = await (await client.PostAsync(url + "/import", Form("pedidos.csv", csv))).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(2, result.GetProperty("created").GetInt32());
        Assert.Equal(5, await TotalAsync(client, url));
        var audit = await client.GetFromJsonAsync<JsonElement>("/api/audit?op=Import");
        Assert.Equal(["id=6", "id=4"], audit.GetProperty("entries").EnumerateArray().Select(e => e.GetProperty("rowKey").GetString()));

        // Una clave repetida es un conflicto (409) y no deja nada a medias.
        var duplicate = await client.PostAsync(url + "/import", Form("pedidos.csv", "id,total\r\n7,1\r\n1,2\r\n"));
        Assert.Equal(HttpStatusCode.Conflict, duplicate.StatusCode);
        Assert.Equal(5, await TotalAsync(client, url));

        const string json = """[{"Código": 1, "Importe": 99}, {"Código": 8, "Importe": 1}]""";
        const string mapping = """{"Código": "id", "Importe": "total"}""";
        // Importing JSON with a mapping from file headers to columns, and upserting CSV, are both
        // refused with 403 before the trial.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync(url + "/import", Form("p.json", json, mapping: mapping))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsync(url + "/import", Form("p.csv", "id,total\r\n1,99\r\n", "upsert"))).StatusCode);

        await StartTrialAsync(client);
        // The upsert matches on id: row 1 is updated to total 99 and row 8 is created. nota on row
        // 1 keeps "uno" because the file does not carry that column.
        var upsert = await client.PostAsync(url + "/import", Form("p.json", json, "upsert", mapping));
        result = await upsert.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal((1, 1), (result.GetProperty("created").GetInt32(), result.GetProperty("updated").GetInt32()));
        var row = await client.GetFromJsonAsync<JsonElement>(url + "/row?id=1");
        Assert.Equal(99m, row.GetProperty("total").GetDecimal());
        Assert.Equal("uno", row.GetProperty("nota").GetString());
    }

    [Fact]
    public async Task Import_enforces_its_row_and_size_caps_and_refuses_a_bad_mapping_mode_or_match_key()
    {
        await using var db = await TestDatabase.CreateAsync("Postgres", Seed
            + "CREATE TABLE folio (id serial PRIMARY KEY, nota text); CREATE TABLE bitacora (nota text);");
        // The caps are 2 rows and 1 MB per file.
        await using var app = new ApiApp(new() { ["Crud:ImportMaxRows"] = "2", ["Crud:ImportMaxMegabytes"] = "1" });
        var client = await app.LoginAsync();
        await ApiApp.AddConnectionAsync(client, db);
        var url = $"/api/data/demo/{db.Schema}/pedido/import/preview";

        async Task<string> RefusedAsync(HttpContent form)
        {
            var res = await client.PostAsync(url, form);
            Assert.Equal(HttpStatusCode.UnprocessableEntity, res.StatusCode);
            return await res.Content.ReadAsStringAsync();
        }

        // Three data rows exceed the cap of 2. The next file has a single row, but its text
        // exceeds 1 MB.
        Assert.Contains("Crud:ImportMaxRows", await RefusedAsync(Form("p.csv", "id\r\n4\r\n5\r\n6\r\n")));
        Assert.Contains("Crud:ImportMaxMegabytes", await RefusedAsync(Form("p.csv", "id,nota\r\n4," + new string('a', 1024 * 1024) + "\r\n")));
        // A mapping that is a JSON array rather than an object is refused under "mapping", and the
        // unknown mode "merge" is refused under "mode".
        Assert.Contains("\"mapping\"", await RefusedAsync(Form("p.csv", "id\r\n4\r\n", mapping: "[1]")));
        Assert.Contains("\"mode\"", await RefusedAsync(Form("p.csv", "id\r\n4\r\n", "merge")));

        // Para cotejar hace falta una clave que se pueda escribir: un serial no sirve y una tabla sin clave tampoco.
        await StartTrialAsync(client);
        // folio's serial id is read-only and bitacora has no key, so neither offers a match key
        // for upsert. Both the preview and the import routes must refuse them with the stated
        // reason.
        foreach (var (table, reason) in new[] { ("folio", "solo lectura"), ("bitacora", "indicar columnas clave") })
            foreach (var route in new[] { "/import/preview", "/import" })
            {
                url = $"/api/data/demo/{db.Schema}/{table}{route}";
                Assert.Contains(reason, await RefusedAsync(Form("p.csv", "id,nota\r\n1,a\r\n", "upsert")));
            }
    }

    /// <summary>El multipart de importación: el archivo y, si se dan, el modo y el mapeo.</summary>
    private static MultipartFormDataContent Form(string name, string content, string? mode = null, string? mapping = null)
    {
        // The file goes in the "file" part with its name. The mode and mapping parts are added
        // only when given, so omitting them exercises the defaults.
        var form = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes(content)), "file", name } };
        if (mode is not null) form.Add(new StringContent(mode), "mode");
        if (mapping is not null) form.Add(new StringContent(mapping), "mapping");
        return form;
    }

    private static async Task<ImportFile> ReadAsync(HttpResponseMessage res, TransferFormat format)
    {
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        // The body is parsed with the same reader an import would use, returning headers and rows
        // keyed by header.
        return TransferFormats.Read(format, new MemoryStream(await res.Content.ReadAsByteArrayAsync()));
    }

    /// <summary>
    /// Reads "total" from the table's listing route to count rows without fetching them all.
    /// </summary>
    private static async Task<long> TotalAsync(HttpClient client, string url)
        => (await client.GetFromJsonAsync<JsonElement>(url + "/")).GetProperty("total").GetInt64();
}
