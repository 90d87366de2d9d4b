using Mantenedores.Core.Security;
using Mantenedores.Core.Services;

namespace Mantenedores.Api.Infrastructure;

/// <summary>Sincronización entre réplicas (se lee de la sección <c>Metadata</c>).</summary>
public sealed class ChangeSyncOptions
{
    /// <summary>Cada cuántos segundos se miran las estampas de cambio de las demás instancias. 0 = apagado.</summary>
    public int SyncIntervalSeconds { get; set; } = 5;
}

/// <summary>Mira las estampas de cambio de la metadata compartida y descarta en esta instancia lo que otra cambió
/// (schema, ajustes, seguridad). Con metadata en archivos (sin <see cref="IChangeStampStore"/>) no hace nada.</summary>
public sealed class ChangeSyncService(
    ChangeSyncOptions options,
    SchemaService schema,
    SecurityService security,
    ILogger<ChangeSyncService> log,
    IChangeStampStore? store = null) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        if (store is null || options.SyncIntervalSeconds <= 0) return;
        // La primera lectura es la línea base: lo que ya estaba no se vuelve a aplicar.
        IReadOnlyDictionary<string, long>? seen = null;
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(options.SyncIntervalSeconds));
        try
        {
            do
            {
                try
                {
                    var now = await store.ListAsync(ct);
                    if (seen is not null)
                        foreach (var (scope, version) in now)
                            if (!seen.TryGetValue(scope, out var before) || version > before)
                                Apply(scope);
                    seen = now;
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    log.LogWarning(ex, "No se pudieron leer los avisos de cambio de las demás instancias");
                }
            }
            while (await timer.WaitForNextTickAsync(ct));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    private void Apply(string scope)
    {
        try
        {
            if (scope.StartsWith(SecurityService.Scope, StringComparison.Ordinal))
                security.Invalidate();
            else if (!schema.ApplyRemoteChange(scope))
                return;
            log.LogDebug("Aplicado el aviso de cambio {Scope} de otra instancia", scope);
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "No se pudo aplicar el aviso de cambio {Scope}", scope);
        }
    }
}
