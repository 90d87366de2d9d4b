/*
 * Contract for adding to a per-key counter within a time window.
 */
namespace Mantenedores.Api.Infrastructure;

public interface IRateCounter
{
    ValueTask<long?> IncrementAsync(string key, int by, TimeSpan window, CancellationToken ct);
}
