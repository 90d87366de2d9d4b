using Mantenedores.Core.Schema;

namespace Mantenedores.Core.Transfer;

/// <summary>
/// Formatos soportados para exportar e importar datos tabulares.
/// </summary>
public enum TransferFormat
{
    Csv,
    Xlsx,
    Json,
    Xml
}

/// <summary>
/// Escritura incremental de una tabla de datos, independiente del formato. Escribir fila a
/// fila permite exportar sin mantener el resultado completo en memoria.
/// </summary>
public interface ITableWriter : IAsyncDisposable
{
    /// <summary>
    /// Rows carry values by position, so the columns given here set the order every row must
    /// follow.
    /// </summary>
    Task WriteHeaderAsync(IReadOnlyList<string> columns, CancellationToken ct);

    /// <summary>
    /// Values may be null, and each row is written on arrival rather than kept until the end.
    /// </summary>
    Task WriteRowAsync(IReadOnlyList<object?> values, CancellationToken ct);

    /// <summary>
    /// Confirma la escritura. Sin esta llamada el archivo queda incompleto y de descarte, lo que
    /// evita publicar una descarga que quedaría truncada.
    /// </summary>
    Task CompleteAsync(CancellationToken ct);
}
