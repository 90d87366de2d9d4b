/*
 * Keeps named service settings as strings in memory, where setting a null value deletes the name
 * so a later get returns null.
 */
using System.Collections.Concurrent;

namespace Mantenedores.Core.Licensing;

/// <summary>Implementación en RAM de <see cref="IServiceSettings"/>. Para tests.</summary>
public sealed class MemoryServiceSettings : IServiceSettings
{
    /// <summary>
    /// Names match ignoring case, so "Plan" and "plan" share one entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);

    public Task<string?> GetAsync(string name, CancellationToken ct)
        => Task.FromResult(_values.TryGetValue(name, out var v) ? v : null);

    public Task SetAsync(string name, string? value, CancellationToken ct)
    {
        if (value is null) _values.TryRemove(name, out _);
        else _values[name] = value;
        return Task.CompletedTask;
    }
}
