namespace Mantenedores.Core.Dashboards;

/// <summary>Persistence for dashboards.</summary>
public interface IDashboardStore
{
    Task<IReadOnlyList<Dashboard>> ListAsync(CancellationToken ct);

    /// <summary>
    /// The result is nullable, so callers must handle ids with no saved dashboard.
    /// </summary>
    Task<Dashboard?> GetAsync(string id, CancellationToken ct);

    Task SaveAsync(Dashboard dashboard, CancellationToken ct);

    Task<bool> DeleteAsync(string id, CancellationToken ct);
}
