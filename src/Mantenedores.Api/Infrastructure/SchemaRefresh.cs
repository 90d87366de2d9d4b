using Mantenedores.Core.Services;

namespace Mantenedores.Api.Infrastructure;

/// <summary>Refresco del schema en segundo plano (sección <c>Schema</c>).</summary>
public sealed class SchemaRefreshOptions
{
    public const string Section = "Schema";

    /// <summary>Cada cuántos segundos se relee el catálogo de las conexiones ya cargadas. 0 = apagado.</summary>
    public int RefreshIntervalSeconds { get; set; } = 300;
}

/// <summary>Relee a intervalos el schema de las conexiones que esta instancia tiene cargadas y, si la base cambió,
/// reemplaza la copia (<see cref="SchemaService.ReloadIfChangedAsync"/>). Un fallo en una conexión no frena las demás.</summary>
public sealed class SchemaRefreshService(
    SchemaRefreshOptions options, SchemaService schema, ILogger<SchemaRefreshService> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        if (options.RefreshIntervalSeconds <= 0) return;
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(options.RefreshIntervalSeconds));
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                foreach (var connectionId in schema.LoadedConnections)
                {
                    try
                    {
                        var changes = await schema.ReloadIfChangedAsync(connectionId, ct);
                        if (changes.Count > 0)
                            log.LogInformation("El schema de {Connection} cambió ({Count} cambios): {Changes}",
                                connectionId, changes.Count, string.Join("; ", changes.Select(c => c.Description)));
                    }
                    catch (Exception ex) when (!ct.IsCancellationRequested)
                    {
                        log.LogWarning(ex, "No se pudo revisar el schema de {Connection}", connectionId);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }
}
