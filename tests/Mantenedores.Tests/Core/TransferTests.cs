/*
 * Round-trips one table through every TransferFormat and checks format lookup by name and by file
 * extension. TableWriter.Create writes a header, the rows and a final CompleteAsync into a stream.
 * The stream is then rewound and handed to TransferFormats.Read, and every value comes back as a
 * string.
 */
using Mantenedores.Core.Errors;
using Mantenedores.Core.Transfer;

namespace Mantenedores.Tests.Core;

public class TransferTests
{
    [Theory]
    [InlineData(TransferFormat.Csv)]
    [InlineData(TransferFormat.Xlsx)]
    [InlineData(TransferFormat.Json)]
    [InlineData(TransferFormat.Xml)]
    public async Task WrittenTable_ReadsBackTheSame(TransferFormat format)
    {
        string[] columns = ["nombre", "nota", "precio", "fecha"];
        using var stream = new MemoryStream();
        // The await using block disposes the writer before the stream is rewound and read.
        await using (var writer = TableWriter.Create(format, stream, "datos"))
        {
            await writer.WriteHeaderAsync(columns, default);
            // The text holds a comma, quotes and CRLF to exercise quoting. null stands for an
            // empty cell, and the decimal and DateTime test culture-free formatting.
            await writer.WriteRowAsync(["Pérez, \"el Gato\"\r\nsegunda línea", null, 1234.5m, new DateTime(2024, 5, 6, 7, 8, 9)], default);
            await writer.CompleteAsync(default);
        }

        stream.Position = 0;
        var file = TransferFormats.Read(format, stream);

        Assert.Equal(columns, file.Headers);
        var row = Assert.Single(file.Rows);
        Assert.Equal("Pérez, \"el Gato\"\r\nsegunda línea", row["nombre"]);
        // A null cell reads back as an empty string. The decimal reads back with a dot separator,
        // and the DateTime in ISO 8601 form without an offset.
        Assert.Equal("", row["nota"]);
        Assert.Equal("1234.5", row["precio"]);
        Assert.Equal("2024-05-06T07:08:09", row["fecha"]);
    }

    [Fact]
    public void Format_IsFoundByNameOrExtension_AndAnUnknownOneIsInvalid()
    {
        // Parse ignores case, and FromFileName looks only at the extension, also ignoring case.
        Assert.Equal(TransferFormat.Xlsx, TransferFormats.Parse("XLSX"));
        Assert.Equal(TransferFormat.Json, TransferFormats.FromFileName("clientes.Json"));

        // Unknown formats throw a ValidationException keyed by the offending input: format for a
        // name, file for a file name.
        Assert.Equal(["format"], Assert.Throws<ValidationException>(() => TransferFormats.Parse("pdf")).Errors.Keys);
        Assert.Equal(["file"], Assert.Throws<ValidationException>(() => TransferFormats.FromFileName("clientes.pdf")).Errors.Keys);
    }
}
