/*
 * Counts permits per fixed time window in a shared counter, so several API instances share one
 * limit. Each async acquire adds its permits to the counter under a key made of the key and the
 * current window number, then compares the new total with the permit limit. When the counter
 * returns null, the request goes to an in-memory fixed-window limiter built from the same options.
 * Synchronous attempts are refused without counting. Refused async leases carry the time left
 * until the next window as retry-after metadata.
 */
using System.Threading.RateLimiting;

namespace Mantenedores.Api.Infrastructure;

/// <summary>Ventana fija compartida entre instancias del API: el conteo vive en el contador (Redis o Valkey). Sin
/// contador listo hace la misma espera en memoria de cada instancia.</summary>
public sealed class SharedWindowLimiter : RateLimiter
{
    private readonly IRateCounter contador;
    private readonly string clave;
    private readonly FixedWindowRateLimiterOptions opciones;
    private readonly FixedWindowRateLimiter _local;
    private long _lastUse;

    public SharedWindowLimiter(IRateCounter counter, string key, FixedWindowRateLimiterOptions options)
    {
        contador = counter;
        clave = key;
        opciones = options;
        _local = new FixedWindowRateLimiter(opciones);
        _lastUse = Environment.TickCount64;
    }

    /// <summary>
    /// Time since the last async acquire, or since construction if there has been none.
    /// </summary>
    public override TimeSpan? IdleDuration => TimeSpan.FromMilliseconds(Environment.TickCount64 - Interlocked.Read(ref _lastUse));

    /// <summary>Las estadísticas miran el estado en memoria de esta instancia, no el conteo compartido.</summary>
    public override RateLimiterStatistics? GetStatistics() => _local.GetStatistics();

    /// <summary>
    /// Always refused, with no retry-after metadata.
    /// </summary>
    protected override RateLimitLease AttemptAcquireCore(int permitCount) => Lease.NotYet;

    protected override async ValueTask<RateLimitLease> AcquireAsyncCore(int permitCount, CancellationToken ct)
    {
        Interlocked.Exchange(ref _lastUse, Environment.TickCount64);
        var window = opciones.Window;
        long ahora = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Example: a 60000 ms window at 125000 ms since the epoch gives window number 2, so the
        // key ends in ":2".
        long bloque = ahora / (long)window.TotalMilliseconds;
        long? total = await contador.IncrementAsync(clave + ":" + bloque, permitCount, window, ct);
        if (total is null)                                       // sin contador compartido: espera en memoria
            return await _local.AcquireAsync(permitCount, ct);
        // The total already includes this request's permits, since the increment happens before
        // the check.
        if (total <= opciones.PermitLimit)
            return Lease.Granted;
        // With the numbers above, the wait is 3 × 60000 − 125000 = 55000 ms.
        var espera = TimeSpan.FromMilliseconds((bloque + 1) * (long)window.TotalMilliseconds - ahora);
        return new Lease(false, espera);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _local.Dispose();
        base.Dispose(disposing);
    }

    private sealed class Lease : RateLimitLease
    {
        public static readonly Lease Granted = new(true);
        public static readonly Lease NotYet = new(false);
        private readonly bool acquired;
        private readonly TimeSpan? retryAfter;

        public Lease(bool acquired, TimeSpan? retryAfter = null)
        {
            this.acquired = acquired;
            this.retryAfter = retryAfter;
        }

        public override bool IsAcquired => acquired;

        public override IEnumerable<string> MetadataNames =>
            retryAfter is null ? Array.Empty<string>() : [MetadataName.RetryAfter.Name];

        public override bool TryGetMetadata(string metadataName, out object? metadata)
        {
            metadata = retryAfter;
            // Metadata is reported only for the retry-after name and only when a wait was set.
            return retryAfter is not null && metadataName == MetadataName.RetryAfter.Name;
        }
    }
}
