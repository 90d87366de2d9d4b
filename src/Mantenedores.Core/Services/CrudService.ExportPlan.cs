using System.Data;
using System.Data.Common;
using System.Runtime.ExceptionServices;
using System.Text.Json.Nodes;
using Dapper;
using Mantenedores.Core.Errors;
using Mantenedores.Core.Query;
using Mantenedores.Core.Schema;
using Mantenedores.Core.Security;
using Mantenedores.Core.Transfer;

namespace Mantenedores.Core.Services;

public sealed partial class CrudService
{
    /// <summary>El contexto y la tabla: la del esquema etiquetado (con sus columnas copiadas) si sólo existe allí, o la que devuelve la búsqueda.</summary>
    private async Task<(ConnectionContext ctx, TableInfo info)> RecursoAsync(string conn, string schema, string table, CancellationToken ct)
    {
        var ctx = await _schemas.GetContextAsync(conn, ct);
        // [Alias:] ya enseña su esquema enriquecido; el resto resuelve por búsqueda.
        if (ctx.Schema.FindTable(schema, table) is null)
        {
            var target = ctx.LabelSchema.FindTable(schema, table);
            // The list and each column are copied with `with`, so the returned table can be
            // changed without touching the label schema's instance.
            if (target is not null)
                return (ctx, target with { Columns = [.. target.Columns.Select(c => c with { })] });
        }
        return await _schemas.GetTableAsync(conn, schema, table, ct);
    }

    /// <summary>El plan de exportar la tabla con el formato dado: comprueba el permiso, impone el tope de filas, elige las columnas visibles y deja la escritura de los datos para cuando se pida.</summary>
    public async Task<ExportPlan> PrepararExportacionAsync(string conn, string schema, string table, ListRequest request, TransferFormat format, CancellationToken ct)
    {
        var (ctx, info) = await _schemas.GetTableAsync(conn, schema, table, ct);
        Require(info, DataOperation.Export, "exportar");
        // A zero or negative setting still allows one row.
        var tope = Math.Max(1, _options.ExportMaxRows);
        // PageSize = tope also caps the later read, so rows added between the count and the write
        // can't push the export past tope.
        var (data, count) = new QueryBuilder(ctx.Provider.Dialect).BuildList(ctx.LabelSchema, info, request with { Page = 1, PageSize = tope }, tope);
        long n;
        await using (var con = await OpenAsync(ctx, ct))
            n = await con.ExecuteScalarAsync<long>(Command(count, ct));
        // The count happens before any data is written; exactly tope rows is allowed, one more is
        // rejected.
        if (n > tope) throw new ValidationException("export", $"hay {n} filas y el máximo por exportación es {tope} (Crud:ExportMaxRows): filtre antes de exportar");
        // Sólo las columnas visibles, cada una seguida de su columna de etiqueta <Columna>__label si la consulta la añadió.
        var labels = data.Renames?.Values.ToHashSet() ?? [];
        List<string> columns = [];
        foreach (var c in info.Columns.Where(c => c.IsSelectable && !c.Hidden))
        {
            columns.Add(c.Name);
            // A label column goes right after its base column; labels is empty when the query made
            // no renames.
            if (labels.Contains(c.Name + "__label")) columns.Add(c.Name + "__label");
        }
        return new(format, info.Name + "." + TransferFormats.Extension(format), n, async (stream, ctExport) =>
        {
            // The writer runs after this method returns and the counting connection is closed, so
            // it opens its own connection and uses the export's token.
            await using var con = await OpenAsync(ctx, ctExport);
            // The reader carries the query's raw aliases (__lbl0...); the query's renames give them the <Columna>__label names listed above.
            await new TransferFormats().ExportarAsync(format, stream, con.ExecuteReader(Command(data, ctExport)), columns, data.Renames, ct: ctExport);
        });
    }
}
