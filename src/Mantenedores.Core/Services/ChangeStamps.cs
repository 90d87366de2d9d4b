namespace Mantenedores.Core.Services;

/// <summary>
/// Publica las estampas de cambio que avisan a las demás instancias que recarguen un alcance. Sin
/// almacén (metadatos en archivos) no hace nada; un fallo al publicar se entrega al callback en vez
/// de lanzarse, porque el cambio ya quedó guardado.
/// </summary>
public sealed class ChangeStamps(IChangeStampStore? store, Action<Exception>? onError)
{
    public ChangeStamps() : this(null, null) { }

    /// <summary>Alcance del esquema leído de una conexión.</summary>
    public static string Schema(string connectionId) => "schema:" + connectionId;

    /// <summary>Alcance de los overrides de una conexión.</summary>
    public static string Overrides(string connectionId) => "overrides:" + connectionId;

    public async Task PublishAsync(string scope, CancellationToken ct)
    {
        if (store is null) return;
        try { await store.BumpAsync(scope, ct); }
        catch (Exception ex) when (onError is not null) { onError(ex); }
    }
}
