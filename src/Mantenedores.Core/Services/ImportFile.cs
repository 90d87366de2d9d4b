namespace Mantenedores.Core.Services;

/// <summary>Archivo de importación leído: sus encabezados y cada fila como encabezado → texto.</summary>
public sealed record ImportFile(
    IReadOnlyList<string> Headers,
    IReadOnlyList<IReadOnlyDictionary<string, string>> Rows);

/// <summary>Cómo se aplica una importación.</summary>
public sealed record ImportOptions
{
    public ImportMode Mode { get; init; } = ImportMode.Insert;

    /// <summary>Columnas con las que se cotejan las filas existentes (upsert).</summary>
    public IReadOnlyList<string> KeyColumns { get; init; } = [];

    /// <summary>Solo validar (vista previa): no se escribe nada.</summary>
    public bool ValidateOnly { get; init; }
}
