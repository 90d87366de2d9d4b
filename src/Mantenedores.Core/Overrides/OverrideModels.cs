/*
 * Holds runtime settings that can be edited from the UI and stored outside the code: per-column UI
 * overrides, notification overrides, and foreign keys described by column lists. Every override
 * property is nullable, so a property that is not set carries no value. NoOverrideStore is an
 * IOverrideStore that keeps nothing: it lists an empty map, refuses saves, and deletes nothing.
 */
namespace Mantenedores.Core.Overrides;

// Override de UI por columna / tabla
// Modelos para configuracion en runtime (edicion por UI, persistencia externa).


// Override de una columna (resto de los valores de la UI)
public sealed record ColumnOverride
{
    public string? Label { get; init; }
    public string? HelpText { get; init; }

    public IReadOnlyDictionary<string, string>? Labels { get; init; }
    public IReadOnlyDictionary<string, string>? HelpTexts { get; init; }

    /// <summary>
    /// Nullable booleans let an unset flag be told apart from an explicit false.
    /// </summary>
    public bool? Hidden { get; init; }
    public bool? ShowInGrid { get; init; }
    public int? Order { get; init; }
    public bool? ReadOnly { get; init; }
    public bool? Required { get; init; }
    public string? Widget { get; init; }
    public string? Pattern { get; init; }
    public decimal? Min { get; init; }
    public decimal? Max { get; init; }
    public int? MaxLength { get; init; }
    public IReadOnlyList<string>? Options { get; init; }
}


public sealed record NotifyOverride
{
    public IReadOnlyList<string>? Emails { get; init; }
    /// <summary>
    /// Unlike TableNotify.On, operations are kept here as plain strings.
    /// </summary>
    public IReadOnlyList<string>? On { get; init; }
    public bool? IncludeValues { get; init; }
}


public sealed record VirtualForeignKey(
    IReadOnlyList<string> Columns,
    string RefSchema,
    string RefTable,
    IReadOnlyList<string> RefColumns,
    string? Name = null);

/// <summary>Almacén que no guarda nada (lee vacío). Para tests y despliegues sin overrides.</summary>
public sealed class NoOverrideStore : IOverrideStore
{
    /// <summary>
    /// Returns a new empty dictionary keyed by (schema, table) on each call.
    /// </summary>
    public Task<IReadOnlyDictionary<(string Schema, string Table), TableOverride>> ListAsync(string connectionId, CancellationToken ct)
        => Task.FromResult<IReadOnlyDictionary<(string, string), TableOverride>>(
            new Dictionary<(string, string), TableOverride>());

    /// <summary>
    /// This is not an async method, so the exception is raised when the method is called, before
    /// any task exists to await.
    /// </summary>
    public Task SaveAsync(string connectionId, string schema, string table, TableOverride value, string? user, CancellationToken ct)
        => throw new NotSupportedException("Este almacén no guarda ajustes.");

    /// <summary>
    /// Reports false because there is never a stored entry to remove.
    /// </summary>
    public Task<bool> DeleteAsync(string connectionId, string schema, string table, CancellationToken ct)
        => Task.FromResult(false);

    public Task DeleteAllAsync(string connectionId, CancellationToken ct) => Task.CompletedTask;
}
