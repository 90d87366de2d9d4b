using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Mantenedores.Core.Transfer;

/// <summary>
/// Crea el <see cref="ITableWriter"/> de cada formato. Ninguno cierra el flujo de salida (suele
/// ser el cuerpo de la respuesta), y todos escriben en él de forma asíncrona.
/// </summary>
public static class TableWriter
{
    /// <param name="sheetName">Nombre de la hoja en xlsx; los otros formatos no lo usan.</param>
    public static ITableWriter Create(TransferFormat format, Stream stream, string sheetName) => format switch
    {
        TransferFormat.Csv => new CsvWriter(stream),
        TransferFormat.Xlsx => new XlsxWriter(stream, sheetName),
        TransferFormat.Json => new JsonTableWriter(stream),
        _ => new XmlTableWriter(stream),
    };

    /// <summary>CSV RFC 4180 en UTF-8 con BOM (así Excel reconoce los acentos), separado por comas.</summary>
    private sealed class CsvWriter(Stream output) : ITableWriter
    {
        private readonly StreamWriter text = new(output, new UTF8Encoding(true), leaveOpen: true) { NewLine = "\r\n" };

        public Task WriteHeaderAsync(IReadOnlyList<string> columns, CancellationToken ct) => LineAsync(columns, ct);

        public Task WriteRowAsync(IReadOnlyList<object?> values, CancellationToken ct) => LineAsync(values, ct);

        private Task LineAsync<T>(IReadOnlyList<T> values, CancellationToken ct)
        {
            var line = new StringBuilder();
            for (var i = 0; i < values.Count; i++)
            {
                if (i > 0) line.Append(',');
                var value = TransferFormats.ToText(values[i]);
                // Entre comillas sólo si hace falta; la comilla se dobla.
                line.Append(value.AsSpan().IndexOfAny(",\"\r\n") >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value);
            }
            return text.WriteLineAsync(line, ct);
        }

        public Task CompleteAsync(CancellationToken ct) => text.FlushAsync(ct);

        public async ValueTask DisposeAsync()
        {
            try { await text.DisposeAsync(); } catch { /* la descarga ya quedó cortada */ }
        }
    }

    /// <summary>Un arreglo de objetos con una propiedad por columna; números y booleanos van como tales.</summary>
    private sealed class JsonTableWriter(Stream output) : ITableWriter
    {
        private readonly Utf8JsonWriter json = new(output, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        private IReadOnlyList<string> columns = [];

        public Task WriteHeaderAsync(IReadOnlyList<string> columns, CancellationToken ct)
        {
            this.columns = columns;
            json.WriteStartArray();
            return Task.CompletedTask;
        }

        public async Task WriteRowAsync(IReadOnlyList<object?> values, CancellationToken ct)
        {
            json.WriteStartObject();
            for (var i = 0; i < columns.Count; i++)
            {
                json.WritePropertyName(columns[i]);
                var value = values[i];
                if (value is null or DBNull) json.WriteNullValue();
                else if (value is bool b) json.WriteBooleanValue(b);
                else if (TransferFormats.IsNumber(value)) json.WriteRawValue(TransferFormats.ToText(value));
                else json.WriteStringValue(TransferFormats.ToText(value));
            }
            json.WriteEndObject();
            // Lo acumulado se envía por tandas, sin guardar el resultado completo.
            if (json.BytesPending > 16 * 1024) await json.FlushAsync(ct);
        }

        public async Task CompleteAsync(CancellationToken ct)
        {
            json.WriteEndArray();
            await json.FlushAsync(ct);
        }

        public async ValueTask DisposeAsync()
        {
            try { await json.DisposeAsync(); } catch { /* la descarga ya quedó cortada */ }
        }
    }

    /// <summary>
    /// &lt;rows&gt;&lt;row&gt;&lt;Columna&gt;valor&lt;/Columna&gt;…&lt;/row&gt;&lt;/rows&gt;. Una columna cuyo nombre
    /// no sirve como nombre de elemento va como &lt;col name="…"&gt;. Null es un elemento vacío.
    /// </summary>
    private sealed class XmlTableWriter(Stream output) : ITableWriter
    {
        // Los saltos de línea de los valores van como entidades para que se lean tal cual.
        private readonly XmlWriter xml = XmlWriter.Create(output, new XmlWriterSettings
        {
            Async = true, Encoding = new UTF8Encoding(false), CloseOutput = false, Indent = true,
            NewLineHandling = NewLineHandling.Entitize, WriteEndDocumentOnClose = false,
        });
        private IReadOnlyList<string> columns = [];

        public async Task WriteHeaderAsync(IReadOnlyList<string> columns, CancellationToken ct)
        {
            this.columns = columns;
            await xml.WriteStartDocumentAsync();
            await xml.WriteStartElementAsync(null, "rows", null);
        }

        public async Task WriteRowAsync(IReadOnlyList<object?> values, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            await xml.WriteStartElementAsync(null, "row", null);
            for (var i = 0; i < columns.Count; i++)
            {
                var name = columns[i];
                if (IsElementName(name)) await xml.WriteStartElementAsync(null, name, null);
                else
                {
                    await xml.WriteStartElementAsync(null, "col", null);
                    await xml.WriteAttributeStringAsync(null, "name", null, name);
                }
                if (values[i] is not null) await xml.WriteStringAsync(TransferFormats.ToText(values[i]));
                await xml.WriteEndElementAsync();
            }
            await xml.WriteEndElementAsync();
        }

        private static bool IsElementName(string name) => name.Length > 0 && XmlConvert.IsStartNCNameChar(name[0])
            && name.All(XmlConvert.IsNCNameChar) && !name.StartsWith("xml", StringComparison.OrdinalIgnoreCase);

        public async Task CompleteAsync(CancellationToken ct)
        {
            await xml.WriteEndElementAsync();
            await xml.WriteEndDocumentAsync();
            await xml.FlushAsync();
        }

        public async ValueTask DisposeAsync()
        {
            try { await xml.DisposeAsync(); } catch { /* la descarga ya quedó cortada */ }
        }
    }

    /// <summary>
    /// Libro de una hoja escrito fila a fila con <see cref="OpenXmlWriter"/>. El paquete necesita
    /// un flujo con posición, así que se arma en un archivo temporal y se copia a la salida al
    /// completar. Textos y fechas van como texto en la celda; números y booleanos, como tales.
    /// </summary>
    private sealed class XlsxWriter : ITableWriter
    {
        private readonly Stream output;
        private readonly string sheetName;
        private readonly FileStream temp = new(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite,
            FileShare.None, 4096, FileOptions.DeleteOnClose);
        private readonly SpreadsheetDocument document;
        private readonly WorksheetPart sheet;
        private readonly OpenXmlWriter writer;
        private uint row;

        public XlsxWriter(Stream output, string sheetName)
        {
            this.output = output;
            // Excel admite hasta 31 caracteres y ninguno de []:*?/\ en el nombre de una hoja.
            var name = new string(sheetName.Select(c => "[]:*?/\\".Contains(c) ? '_' : c).ToArray());
            name = name[..Math.Min(31, name.Length)].Trim('\'');
            this.sheetName = name.Length == 0 ? "Hoja1" : name;
            document = SpreadsheetDocument.Create(temp, SpreadsheetDocumentType.Workbook);
            sheet = document.AddWorkbookPart().AddNewPart<WorksheetPart>();
            writer = OpenXmlWriter.Create(sheet);
            writer.WriteStartElement(new Worksheet());
            writer.WriteStartElement(new SheetData());
        }

        public Task WriteHeaderAsync(IReadOnlyList<string> columns, CancellationToken ct) => WriteRowAsync(columns, ct);

        public Task WriteRowAsync(IReadOnlyList<object?> values, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            row++;
            writer.WriteStartElement(new Row { RowIndex = row });
            for (var i = 0; i < values.Count; i++)
            {
                var value = values[i];
                // Null no lleva celda.
                if (value is null or DBNull) continue;
                var cell = new Cell { CellReference = ColumnName(i) + row };
                if (TransferFormats.IsNumber(value))
                {
                    cell.DataType = CellValues.Number;
                    cell.CellValue = new CellValue(TransferFormats.ToText(value));
                }
                else if (value is bool b)
                {
                    cell.DataType = CellValues.Boolean;
                    cell.CellValue = new CellValue(b ? "1" : "0");
                }
                else
                {
                    cell.DataType = CellValues.InlineString;
                    // Como en Excel, los caracteres de control (\r incluido, que el XML no conserva) van como _xHHHH_,
                    // y un _xHHHH_ literal protege su guion bajo.
                    var text = Regex.Replace(TransferFormats.ToText(value), @"_(?=x[0-9A-Fa-f]{4}_)|[\x00-\x08\x0B-\x1F]", m => $"_x{(int)m.Value[0]:X4}_");
                    cell.InlineString = new InlineString(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
                }
                writer.WriteElement(cell);
            }
            writer.WriteEndElement();
            return Task.CompletedTask;
        }

        /// <summary>Letras de la columna, desde 0: 1 → "B", 26 → "AA".</summary>
        private static string ColumnName(int index)
        {
            var name = "";
            for (index++; index > 0; index = (index - 1) / 26) name = (char)('A' + (index - 1) % 26) + name;
            return name;
        }

        public async Task CompleteAsync(CancellationToken ct)
        {
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.Close();
            var book = document.WorkbookPart!;
            book.Workbook = new Workbook(new Sheets(new Sheet { Id = book.GetIdOfPart(sheet), SheetId = 1, Name = sheetName }));
            document.Dispose();
            temp.Position = 0;
            await temp.CopyToAsync(output, ct);
            await output.FlushAsync(ct);
        }

        public async ValueTask DisposeAsync()
        {
            // Sin CompleteAsync el libro queda a medias en el temporal, que se borra al cerrarlo.
            try { writer.Dispose(); document.Dispose(); } catch { /* se descarta */ }
            await temp.DisposeAsync();
        }
    }
}
