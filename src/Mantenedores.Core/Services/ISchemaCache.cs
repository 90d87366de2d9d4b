/*
 * Async cache of database schemas keyed by string, where a lookup may yield no schema.
 */
using Mantenedores.Core.Schema;

namespace Mantenedores.Core.Services;

public interface ISchemaCache
{
    Task<DatabaseSchema?> GetAsync(string key, CancellationToken ct);

    Task SetAsync(string key, DatabaseSchema schema, CancellationToken ct);

    Task RemoveAsync(string key, CancellationToken ct);
}
