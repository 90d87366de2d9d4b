using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Mantenedores.Core.Errors;
using Mantenedores.Core.Services;

namespace Mantenedores.Core.Transfer;

/// <summary>
/// Lo común a los formatos de intercambio: nombre, tipo de contenido y extensión de cada uno,
/// el texto con que se escribe un valor, y la lectura de un archivo de importación.
/// </summary>
public sealed class TransferFormats
{
    /// <summary>
    /// Escribe las filas del lector en el formato dado. Cada columna del encabezado toma el valor
    /// de la columna del lector con ese nombre (sin distinguir mayúsculas); si el lector no la
    /// trae, va vacía. El lector se cierra al terminar.
    /// </summary>
    public async Task ExportarAsync(TransferFormat format, Stream stream, IDataReader reader,
        IReadOnlyList<string> columns, IReadOnlyDictionary<string, string>? renames = null, CancellationToken ct = default)
    {
        using (reader)
        {
            // Recorrida de atrás hacia adelante: con nombres repetidos gana la primera columna. Un
            // alias de la consulta (renames) cuenta con el nombre de la columna que representa.
            var ordinals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (var i = reader.FieldCount - 1; i >= 0; i--)
                ordinals[renames?.GetValueOrDefault(reader.GetName(i)) ?? reader.GetName(i)] = i;

            await using var writer = TableWriter.Create(format, stream, "datos");
            await writer.WriteHeaderAsync(columns, ct);
            var values = new object?[columns.Count];
            while (reader.Read())
            {
                ct.ThrowIfCancellationRequested();
                for (var i = 0; i < columns.Count; i++)
                    values[i] = ordinals.TryGetValue(columns[i], out var o) && !reader.IsDBNull(o) ? reader.GetValue(o) : null;
                await writer.WriteRowAsync(values, ct);
            }
            await writer.CompleteAsync(ct);
        }
    }

    /// <summary>El formato por su nombre (csv, xlsx, json, xml), sin distinguir mayúsculas.</summary>
    public static TransferFormat Parse(string name)
        => Find(name) ?? throw new ValidationException("format", $"'{name}' no es un formato válido. Use csv, xlsx, json o xml.");

    /// <summary>El formato por la extensión del nombre de archivo.</summary>
    public static TransferFormat FromFileName(string name)
        => Find(Path.GetExtension(name).TrimStart('.'))
           ?? throw new ValidationException("file", $"'{name}' no es un archivo que se pueda importar. Use .csv, .xlsx, .json o .xml.");

    private static TransferFormat? Find(string name)
        => Enum.GetValues<TransferFormat>().Select(f => (TransferFormat?)f)
            .FirstOrDefault(f => f.ToString()!.Equals(name, StringComparison.OrdinalIgnoreCase));

    public static string ContentType(TransferFormat format) => format switch
    {
        TransferFormat.Csv => "text/csv; charset=utf-8",
        TransferFormat.Xlsx => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        TransferFormat.Json => "application/json; charset=utf-8",
        _ => "application/xml; charset=utf-8",
    };

    /// <summary>La extensión del archivo, sin el punto.</summary>
    public static string Extension(TransferFormat format) => format.ToString().ToLowerInvariant();

    /// <summary>
    /// El texto de un valor, igual en cualquier cultura: fechas ISO 8601, booleanos true/false,
    /// binarios en base64, listas como arreglo JSON y null como texto vacío.
    /// </summary>
    public static string ToText(object? value) => value switch
    {
        null or DBNull => "",
        string s => s,
        bool b => b ? "true" : "false",
        DateTime d => d.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK", CultureInfo.InvariantCulture),
        DateTimeOffset d => d.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz", CultureInfo.InvariantCulture),
        DateOnly d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        TimeOnly t => t.ToString("HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture),
        TimeSpan t => t.ToString("c", CultureInfo.InvariantCulture),
        byte[] bytes => Convert.ToBase64String(bytes),
        System.Collections.IEnumerable => JsonSerializer.Serialize(value),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };

    /// <summary>Los números que se escriben como número (finitos) y no como texto.</summary>
    internal static bool IsNumber(object? value) => value is sbyte or byte or short or ushort or int or uint
        or long or ulong or decimal || value is double d && double.IsFinite(d) || value is float f && float.IsFinite(f);

    /// <summary>
    /// Lee un archivo de importación: sus encabezados y cada fila como encabezado → texto. Las
    /// filas sin ningún valor se saltan. Un archivo que no se puede leer es un error de validación.
    /// </summary>
    public static ImportFile Read(TransferFormat format, Stream stream)
    {
        try
        {
            return format switch
            {
                TransferFormat.Csv => Positional(ReadCsv(stream)),
                TransferFormat.Xlsx => Positional(ReadXlsx(stream)),
                TransferFormat.Json => Keyed(ReadJson(stream)),
                _ => Keyed(ReadXml(stream)),
            };
        }
        catch (Exception e) when (e is not MantenedorException)
        {
            throw new ValidationException("file", $"no se pudo leer el archivo como {Extension(format)}: {e.Message}");
        }
    }

    /// <summary>Filas por posición: la primera con algún valor es el encabezado.</summary>
    private static ImportFile Positional(List<List<string>> records)
    {
        records.RemoveAll(r => r.All(v => v.Length == 0));
        List<string> headers = records.Count == 0 ? [] : records[0];
        var rows = records.Skip(1).Select(r =>
        {
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < headers.Count; i++) row[headers[i]] = i < r.Count ? r[i] : "";
            return (IReadOnlyDictionary<string, string>)row;
        }).ToList();
        return new(headers, rows);
    }

    /// <summary>Filas por nombre: los encabezados son las claves en orden de aparición, y la que falta en una fila va vacía.</summary>
    private static ImportFile Keyed(List<Dictionary<string, string>> records)
    {
        records.RemoveAll(r => r.Values.All(v => v.Length == 0));
        var headers = records.SelectMany(r => r.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var r in records)
            foreach (var h in headers) r.TryAdd(h, "");
        return new(headers, [.. records]);
    }

    /// <summary>CSV según RFC 4180, separado por coma o punto y coma (el que más aparezca en el encabezado).</summary>
    private static List<List<string>> ReadCsv(Stream stream)
    {
        string text;
        using (var reader = new StreamReader(stream, Encoding.UTF8, true, leaveOpen: true)) text = reader.ReadToEnd();

        int commas = 0, semicolons = 0;
        var quoted = false;
        foreach (var c in text)
        {
            if (c == '"') quoted = !quoted;
            else if (quoted) continue;
            else if (c is '\r' or '\n') break;
            else if (c == ',') commas++;
            else if (c == ';') semicolons++;
        }
        var separator = semicolons > commas ? ';' : ',';

        List<List<string>> records = [];
        List<string> record = [];
        var field = new StringBuilder();
        quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                // Dentro de comillas, "" es una comilla y una sola cierra el campo.
                if (c != '"') field.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else quoted = false;
            }
            else if (c == '"') quoted = true;
            else if (c == separator) { record.Add(field.ToString()); field.Clear(); }
            else if (c is '\r' or '\n')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                EndRecord();
            }
            else field.Append(c);
        }
        EndRecord();
        return records;

        void EndRecord()
        {
            record.Add(field.ToString());
            field.Clear();
            records.Add(record);
            record = [];
        }
    }

    /// <summary>La primera hoja del libro, fila a fila; las celdas que faltan van vacías.</summary>
    private static List<List<string>> ReadXlsx(Stream stream)
    {
        // El paquete necesita un flujo con posición.
        if (!stream.CanSeek)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            copy.Position = 0;
            stream = copy;
        }
        using var document = SpreadsheetDocument.Open(stream, false);
        var book = document.WorkbookPart!;
        var shared = book.SharedStringTablePart?.SharedStringTable?.Elements<SharedStringItem>().Select(s => s.InnerText).ToArray() ?? [];
        var sheet = book.Workbook!.Sheets!.Elements<Sheet>().First();
        var part = (WorksheetPart)book.GetPartById(sheet.Id!);

        List<List<string>> records = [];
        using var reader = OpenXmlReader.Create(part);
        reader.Read();
        while (!reader.EOF)
        {
            // LoadCurrentElement ya deja el lector en el elemento siguiente.
            if (reader.ElementType != typeof(Row) || !reader.IsStartElement)
            {
                reader.Read();
                continue;
            }
            var row = (Row)reader.LoadCurrentElement()!;
            List<string> values = [];
            foreach (var cell in row.Elements<Cell>())
            {
                var index = cell.CellReference?.Value is { } reference ? ColumnIndex(reference) : values.Count;
                while (values.Count < index) values.Add("");
                values.Add(CellText(cell, shared));
            }
            records.Add(values);
        }
        return records;
    }

    /// <summary>Columna de una referencia, desde 0: "B3" → 1.</summary>
    private static int ColumnIndex(string reference)
    {
        var index = 0;
        foreach (var c in reference.TakeWhile(char.IsLetter)) index = index * 26 + char.ToUpperInvariant(c) - 'A' + 1;
        return index - 1;
    }

    private static string CellText(Cell cell, string[] shared)
    {
        var value = cell.CellValue?.Text ?? "";
        var type = cell.DataType?.Value;
        // Los textos deshacen el escape _xHHHH_ con que Excel guarda los caracteres de control.
        if (type == CellValues.SharedString) return Unescape(shared[int.Parse(value, CultureInfo.InvariantCulture)]);
        if (type == CellValues.InlineString) return Unescape(cell.InlineString?.InnerText ?? "");
        if (type == CellValues.Boolean) return value == "1" ? "true" : "false";
        return value;
    }

    private static string Unescape(string text)
        => Regex.Replace(text, "_x([0-9A-Fa-f]{4})_", m => ((char)int.Parse(m.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToString());

    /// <summary>Un arreglo de objetos; cada valor como texto, igual que <see cref="ToText"/>.</summary>
    private static List<Dictionary<string, string>> ReadJson(Stream stream)
    {
        using var document = JsonDocument.Parse(stream);
        var invalid = new ValidationException("file", "el JSON debe ser un arreglo de objetos");
        if (document.RootElement.ValueKind != JsonValueKind.Array) throw invalid;
        List<Dictionary<string, string>> records = [];
        foreach (var item in document.RootElement.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) throw invalid;
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in item.EnumerateObject())
                row[property.Name] = property.Value.ValueKind switch
                {
                    JsonValueKind.String => property.Value.GetString()!,
                    JsonValueKind.Null => "",
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    _ => property.Value.GetRawText(),
                };
            records.Add(row);
        }
        return records;
    }

    /// <summary>
    /// &lt;rows&gt;&lt;row&gt;&lt;Columna&gt;valor&lt;/Columna&gt;…: el nombre de la columna es el del elemento,
    /// o su atributo name cuando no es un nombre XML válido.
    /// </summary>
    private static List<Dictionary<string, string>> ReadXml(Stream stream)
    {
        var document = XDocument.Load(stream, LoadOptions.PreserveWhitespace);
        List<Dictionary<string, string>> records = [];
        foreach (var item in document.Root!.Elements("row"))
        {
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var column in item.Elements())
                row[column.Attribute("name")?.Value ?? column.Name.LocalName] = column.Value;
            records.Add(row);
        }
        return records;
    }
}
