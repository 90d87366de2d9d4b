/*
 * Adapts the engine-neutral provider contract to PostgreSQL through Npgsql. It exposes one dialect
 * and one schema reader per provider instance, builds connections, adds pool limits to connection
 * strings, reads the server's version and settings from an open connection, and turns Postgres
 * SQLSTATE codes into the application's error kinds. Apart from those two instances, the methods
 * keep no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Mantenedores.Core.Errors;
using Mantenedores.Core.Providers;
using Npgsql;

namespace Mantenedores.Providers.Postgres;

public sealed class PostgresProvider : IDatabaseProvider
{
    /// <summary>Versión mínima de Postgres soportada.</summary>
    public static readonly Version MinimumVersion = new(12, 0);

    public DatabaseEngine Engine => DatabaseEngine.Postgres;
    public string DisplayName => "PostgreSQL";
    public string ExampleConnectionString => "Host=mi-servidor;Port=5432;Database=mibase;Username=usuario;Password=***";
    /// <summary>
    /// Each property is created once with the provider, so every caller that asks gets the same
    /// dialect and schema reader.
    /// </summary>
    public ISqlDialect Dialect { get; } = new PostgresDialect();
    public ISchemaProvider Schema { get; } = new PostgresSchemaProvider();

    public DbConnection CreateConnection(string connectionString) => new NpgsqlConnection(connectionString);

    // Pool propio de la aplicación: Npgsql pone 100 por defecto.
    public string ApplyPool(string connectionString, PoolOptions pool)
    {
        var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
        PoolOptions.SetIfMissing(builder, pool.MaxSize, "Maximum Pool Size", "Max Pool Size", "MaxPoolSize", "MaximumPoolSize");
        PoolOptions.SetIfMissing(builder, pool.IdleSeconds, "Connection Idle Lifetime", "ConnectionIdleLifetime");
        return builder.ConnectionString;
    }

    public async Task<ServerInfo> GetServerInfoAsync(DbConnection connection, CancellationToken ct)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT current_setting('server_version_num')::int, current_setting('server_version'), " +
                          "current_setting('server_encoding'), current_setting('TimeZone')";
        await using var r = await cmd.ExecuteReaderAsync(ct);
        await r.ReadAsync(ct);
        // server_version_num packs the major version times 10000 plus the minor version. For
        // example, 160004 splits into 160004 / 10000 = 16 and 160004 % 10000 = 4, giving 16.4.
        var num = r.GetInt32(0);
        // MinimumVersion travels with the detected version so the caller can compare the two.
        return new ServerInfo(DisplayName, new Version(num / 10000, num % 10000), MinimumVersion,
            new Dictionary<string, string>
            {
                ["server_version"] = r.GetString(1),
                ["server_encoding"] = r.GetString(2),
                ["TimeZone"] = r.GetString(3),
            });
    }

    public DbErrorInfo ClassifyError(DbException exception)
    {
        // Only errors that the server reported carry a SQLSTATE. Client-side Npgsql failures, such
        // as a lost connection, come back as Unknown.
        if (exception is not PostgresException pg) return DbErrorInfo.Unknown;
        // Constraint violations carry the constraint name, and not-null errors carry the column
        // name; 42703 (undefined column) and 42P01 (undefined table) both map to SchemaMismatch.
        return pg.SqlState switch
        {
            "23505" => new DbErrorInfo(DbErrorKind.Unique, pg.ConstraintName, null),
            "23503" => new DbErrorInfo(DbErrorKind.ForeignKey, pg.ConstraintName, null),
            "23514" => new DbErrorInfo(DbErrorKind.Check, pg.ConstraintName, null),
            "23502" => new DbErrorInfo(DbErrorKind.NotNull, null, pg.ColumnName),
            "42501" => new DbErrorInfo(DbErrorKind.PermissionDenied, null, null),
            "42703" or "42P01" => new DbErrorInfo(DbErrorKind.SchemaMismatch, null, null),
            _ => DbErrorInfo.Unknown,
        };
    }
}
