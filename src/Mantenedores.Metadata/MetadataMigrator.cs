using System.Reflection;
using Dapper;

namespace Mantenedores.Metadata;

/// <summary>
/// Migraciones de los metadatos: scripts embebidos en
/// <c>Migrations/&lt;proveedor&gt;/NNN_nombre.sql</c>.
///
/// Cada script aplicado queda registrado con su id y no se ejecuta dos veces
/// (un script es append-only: se agrega la migración siguiente, no se edita una
/// aplicada). SQLite corre además en modo WAL.
/// </summary>
public sealed class MetadataMigrator(MetadataDatabase db)
{
    /// <summary>Aplica en orden lo que falta y devuelve los ids aplicados en esta corrida.</summary>
    public async Task<IReadOnlyList<string>> MigrateAsync(CancellationToken ct = default)
    {
        // The lock is session-scoped, so acquiring it, every script and releasing it all run on
        // this one connection.
        await using var conn = await db.OpenAsync(ct);

        if (db.Provider == MetadataProvider.Sqlite)
            // El journal_mode es persistente: basta una vez.
            await conn.ExecuteAsync("PRAGMA journal_mode=WAL;");

        // Sólo un proceso aplica migraciones; los demás esperan y luego verán todo ya aplicado.
        var acquire = db.AcquireMigrationLockSql;
        // sp_getapplock waits up to 120000 ms = 120 s, under the 180 s command timeout, so a
        // missed lock surfaces through THROW. pg_advisory_lock has no timeout of its own and is
        // bounded by the 180 s.
        if (acquire is not null)
            await conn.ExecuteAsync(new CommandDefinition(acquire, commandTimeout: 180, cancellationToken: ct));
        try
        {
            return await ApplyAsync(conn, ct);
        }
        finally
        {
            var release = db.ReleaseMigrationLockSql;
            if (release is not null)
                await conn.ExecuteAsync(new CommandDefinition(release, cancellationToken: CancellationToken.None));
        }
    }

    private async Task<IReadOnlyList<string>> ApplyAsync(System.Data.Common.DbConnection conn, CancellationToken ct)
    {
        await CreateMigrationTableAsync(conn, ct);

        var done = new List<string>();
        // Scripts run in ordinal name order, so numeric prefixes must be zero-padded: "10_y" would
        // sort before "9_x".
        foreach (var (id, sql) in Scripts(db.MigrationsFolder))
        {
            // Each script commits together with its history row. A failing script rolls back alone
            // and ends the run, and earlier scripts stay committed.
            await using var tx = await conn.BeginTransactionAsync(ct);

            // Checked per script inside the transaction, so a script already recorded by another
            // process is skipped.
            var applied = await conn.ExecuteScalarAsync<long>(
                new CommandDefinition("SELECT COUNT(*) FROM mnt_migration WHERE id = @id", new { id }, transaction: tx, cancellationToken: ct));
            if (applied > 0)
            {
                await tx.RollbackAsync(ct);
                continue;
            }

            await conn.ExecuteAsync(new CommandDefinition(sql, transaction: tx, cancellationToken: ct));
            // Ids longer than 100 characters do not fit the key column and fail this insert.
            // SQLite keeps applied_at in a VARCHAR(40) column.
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO mnt_migration (id, applied_at) VALUES (@id, @at)",
                new { id, at = DateTimeOffset.UtcNow }, transaction: tx, cancellationToken: ct));
            await tx.CommitAsync(ct);
            done.Add(id);
        }
        // Holds only ids applied in this run. The list is empty when everything was already
        // applied.
        return done;
    }

    /// <param name="conn">Se usa para crear la tabla de historial.</param>
    private async Task CreateMigrationTableAsync(System.Data.Common.DbConnection conn, CancellationToken ct)
    {
        try
        {
            await conn.ExecuteAsync(new CommandDefinition(db.CreateMigrationTableSql, cancellationToken: ct));
        }
        catch (System.Data.Common.DbException)
        {
            // Otra aplicación puede crearla justo entre el chequeo y el CREATE TABLE actual.
            if (!await TableExistsAsync(conn, ct)) throw;
        }
    }

    private static async Task<bool> TableExistsAsync(System.Data.Common.DbConnection conn, CancellationToken ct)
    {
        try
        {
            // Any DbException, not only a missing table, is reported as absent.
            await conn.ExecuteScalarAsync<object>(new CommandDefinition("SELECT COUNT(*) FROM mnt_migration", cancellationToken: ct));
            return true;
        }
        catch (System.Data.Common.DbException)
        {
            return false;
        }
    }

    /// <summary>Scripts del proveedor en orden (los ids llevan prefijo numérico).</summary>
    public static IReadOnlyList<(string Id, string Sql)> Scripts(string folder)
    {
        var asm = Assembly.GetExecutingAssembly();
        var prefix = $"Migrations/{folder}/";
        // Names are compared with '/' separators, so resources listed with '\' also match the
        // prefix.
        return asm.GetManifestResourceNames()
            .Select(n => (Name: n.Replace('\\', '/'), Resource: n))
            .Where(n => n.Name.StartsWith(prefix, StringComparison.Ordinal))
            .OrderBy(n => n.Name, StringComparer.Ordinal)
            .Select(n =>
            {
                using var stream = asm.GetManifestResourceStream(n.Resource)!;
                using var reader = new StreamReader(stream);
                // The id is the file name without .sql, e.g. 001_inicial. It is what gets
                // recorded, so it must not change once applied.
                return (Id: Path.GetFileNameWithoutExtension(n.Name), Sql: reader.ReadToEnd());
            })
            .ToList();
    }
}
