using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Dapper;
using Mantenedores.Core.Errors;
using Mantenedores.Core.Schema;
using Mantenedores.Core.Transfer;

namespace Mantenedores.Core.Services;

/// <summary>
/// Orquesta el CRUD generico sobre <see cref="TableInfo"/>.
/// Patron de conexion ligera: abre y cierra una conexion DENTRO de
/// cada operacion.
/// </summary>
public sealed partial class CrudService
{
    /// <summary>
    /// Runs one write on its own connection and returns the row as it was before the write. The
    /// result is null when no version is given and needBefore is false.
    /// </summary>
    private async Task<IDictionary<string, object?>?> ExecuteMutationAsync(
        ConnectionContext ctx, TableInfo info,
        IReadOnlyDictionary<string, object?> key,
        string? expectedVersion, bool needBefore,
        Func<DbConnection, DbTransaction?, Task> write,
        CancellationToken ct)
    {
        // The connection lives only for this call and is disposed on every exit path, including
        // exceptions.
        await using var db = await OpenAsync(ctx, ct);
        if (expectedVersion != null)
        {
            // Con version esperada: la lectura, la comprobacion y la
            // escritura van en una misma transaccion
            await using DbTransaction tx = await db.BeginTransactionAsync(ct);
            await Translated<object?>(ctx, info, DbOperation.Read,
                async () => await GetByKeyAsync(ctx, info, key, ct, db, tx));
            // The row is read inside the transaction, so the version is checked against the same
            // state the write changes.
            var current = await GetByKeyAsync(ctx, info, key, ct, db, tx);
            CheckVersion(current, expectedVersion);
            await write(db, tx);
            // If CheckVersion or write throws, the transaction is disposed without commit and
            // rolls back.
            await tx.CommitAsync(ct);
            return current;
        }

        // Without a version there is no transaction, so another writer can change the row between
        // this read and the write.
        IDictionary<string, object?>? before = needBefore
            ? await GetByKeyAsync(ctx, info, key, ct, db, null)
            : null;
        await write(db, null);
        return before;
    }
}

/// <summary>Limites configurables del CRUD generico.</summary>
public sealed class CrudOptions
{
    /// <summary>Timeout de toda query, en segundos.</summary>
    public int CommandTimeoutSeconds { get; set; } = 30;

    /// <summary>Cota de filas de una exportacion.</summary>
    public int ExportMaxRows { get; set; } = 100000;

    /// <summary>Cota de filas de una importacion.</summary>
    public int ImportMaxRows { get; set; } = 10000;

    /// <summary>Cota de tamano de un archivo, en megabytes.</summary>
    public int FileMaxMegabytes { get; set; } = 10;

    /// <summary>Umbral de filas sobre el que el conteo es aproximado.</summary>
    public long EstimateCountAbove { get; set; } = 500000L;

    /// <summary>Tope del conteo con filtros.</summary>
    public long FilteredCountCap { get; set; } = 1000L;

    /// <summary>Consultas pesadas simultaneas como maximo.</summary>
    public int MaxConcurrentHeavyQueries { get; set; } = 4;

    /// <summary>Segundos que una consulta pesada espera su turno.</summary>
    public int HeavyQueueSeconds { get; set; } = 30;

    /// <summary>Cota de tamano de un archivo de importacion, en megabytes.</summary>
    public int ImportMaxMegabytes { get; set; } = 20;
}

public sealed record SampleResult(
    IReadOnlyList<IDictionary<string, object?>> Rows,
    IReadOnlyList<string> OrderedBy);

public sealed record ExportPlan(
    TransferFormat Format,
    string FileName,
    long Rows,
    Func<Stream, CancellationToken, Task> WriteAsync);

public sealed record ImportError(int Line, string Column, string Message, string? Value);
