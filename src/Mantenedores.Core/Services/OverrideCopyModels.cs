namespace Mantenedores.Core.Services;

/// <summary>
/// Resultado de copiar el efectivo de un origen a un esquema destino creando
/// overrides. Si no se entrega destino, la operación es solo una simulación:
/// no se escribe nada y el reporte describe qué se crearía.
/// </summary>
public sealed record OverrideCopyResult(IReadOnlyList<OverrideCopyItem> Items, bool Applied)
{
    /// <summary>
    /// Counts New and Replace also in a simulation, so it reports the same total an applied copy would.
    /// </summary>
    public int Copied => Items.Count(i => i.Status is OverrideCopyStatus.New or OverrideCopyStatus.Replace);
}

/// <summary>
/// One entry per table; Errors defaults to null when not given.
/// </summary>
public sealed record OverrideCopyItem(
    string Schema,
    string Table,
    string TargetSchema,
    OverrideCopyStatus Status,
    IReadOnlyDictionary<string, string>? Errors = null);
