/*
 * Connects the MySQL/MariaDB engine to the core abstractions by providing the dialect, the schema
 * reader, connection creation and session setup. Connection strings are parsed and rebuilt so that
 * zero dates are converted and pool defaults are added. Server info is read with one query and
 * compared against minimum versions that differ for MariaDB and MySQL. Driver errors are mapped by
 * error number to DbErrorKind, and constraint or column names are taken from the message text with
 * regexes.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Mantenedores.Core.Errors;
using Mantenedores.Core.Providers;
using Mantenedores.Core.Schema;
using MySqlConnector;

namespace Mantenedores.Providers.MySql;

/// <summary>Proveedor de MySQL/MariaDB sobre MySqlConnector (ADO.NET puro).</summary>
public sealed partial class MySqlProvider : IDatabaseProvider
{
    /// <summary>
    /// These minimums are returned as ServerInfo.MinimumVersion, with MariaDB detected from the
    /// version string.
    /// </summary>
    public static readonly Version MinimumMySql = new(8, 0);
    public static readonly Version MinimumMariaDb = new(10, 6);

    public DatabaseEngine Engine => DatabaseEngine.MySql;
    public string DisplayName => "MySQL / MariaDB";
    public string ExampleConnectionString => "Server=mi-servidor;Port=3306;Database=mibase;User ID=usuario;Password=***";

    public ISqlDialect Dialect { get; } = new MySqlDialect();
    public ISchemaProvider Schema { get; } = new MySqlSchemaProvider();

    /// <summary>
    /// The initializer runs after the string is parsed, so ConvertZeroDateTime is always true, even
    /// if the string sets it to false.
    /// </summary>
    public DbConnection CreateConnection(string connectionString) => new MySqlConnection(new MySqlConnectionStringBuilder(connectionString) { ConvertZeroDateTime = true }.ConnectionString);

    public string ApplyPool(string connectionString, PoolOptions pool)
    {
        // Uses the generic builder, so keys the driver does not recognise are kept rather than
        // rejected.
        var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
        // Each pool option is given with its alternative key spellings, so a value set under any
        // of those names in the string is detected.
        PoolOptions.SetIfMissing(builder, pool.MaxSize, "Maximum Pool Size", "Max Pool Size", "MaxPoolSize", "MaximumPoolsize");
        PoolOptions.SetIfMissing(builder, pool.IdleSeconds, "Connection Idle Timeout", "ConnectionIdleTimeout");
        return builder.ConnectionString;
    }

    public async Task InitializeSessionAsync(DbConnection connection, CancellationToken ct)
    {
        await using var cmd = connection.CreateCommand();
        // Pins the session to UTC offset so time conversions on the server do not depend on its
        // configured zone.
        cmd.CommandText = "SET time_zone = '+00:00'";
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Captures only major and minor at the start, e.g. "3.14.1-MariaDB-log" gives 3.14.
    /// </summary>
    [GeneratedRegex(@"^(\d+)\.(\d+)")]
    private static partial Regex LeadingVersion();

    public async Task<ServerInfo> GetServerInfoAsync(DbConnection connection, CancellationToken ct)
    {
        // lower_case_table_names is cast to CHAR so all six columns can be read with GetString.
        const string sql = "SELECT VERSION(), @@version_comment, @@sql_mode, @@collation_database, CAST(@@lower_case_table_names AS CHAR), @@time_zone";

        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        await using var r = await cmd.ExecuteReaderAsync(ct);
        await r.ReadAsync(ct);
        var version = r.GetString(0);
        var isMariaDb = version.Contains("MariaDB", StringComparison.OrdinalIgnoreCase);
        var m = LeadingVersion().Match(version);
        // If the text does not start with digits, the version becomes 0.0 and so falls below
        // either minimum.
        var parsed = m.Success ? new Version(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value)) : new Version(0, 0);

        return new ServerInfo(
            Product: isMariaDb ? "MariaDB" : "MySQL",
            Version: parsed,
            MinimumVersion: isMariaDb ? MinimumMariaDb : MinimumMySql,
            Settings: new Dictionary<string, string>
            {
                ["version"] = version,
                ["version_comment"] = r.IsDBNull(1) ? "" : r.GetString(1),
                ["sql_mode"] = r.IsDBNull(2) ? "" : r.GetString(2),
                ["collation_database"] = r.IsDBNull(3) ? "" : r.GetString(3),
                ["lower_case_table_names"] = r.IsDBNull(4) ? "" : r.GetString(4),
                ["time_zone"] = r.IsDBNull(5) ? "" : r.GetString(5),
            });
    }

    [GeneratedRegex(@"CONSTRAINT `([^`]+)`")]
    private static partial Regex ConstraintInBackticks();

    [GeneratedRegex("'([^']*)'")]
    private static partial Regex SingleQuoted();

    public DbErrorInfo ClassifyError(DbException exception)
    {
        // Non-MySqlConnector exceptions are not inspected at all.
        if (exception is not MySqlException mex) return DbErrorInfo.Unknown;
        var msg = mex.Message;
        return mex.Number switch
        {
            1062 => new DbErrorInfo(DbErrorKind.Unique, LastQuoted(msg)?.Split('.').Last()),
            1451 or 1452 => new DbErrorInfo(DbErrorKind.ForeignKey, Backticked(msg)),
            3819 => new DbErrorInfo(DbErrorKind.Check, FirstQuoted(msg)),
            4025 => new DbErrorInfo(DbErrorKind.Check, Backticked(msg)),
            1048 or 1364 => new DbErrorInfo(DbErrorKind.NotNull, Column: FirstQuoted(msg)),
            1142 or 1143 => new DbErrorInfo(DbErrorKind.PermissionDenied),
            1054 or 1146 => new DbErrorInfo(DbErrorKind.SchemaMismatch),
            _ => DbErrorInfo.Unknown,
        };
    }

    /// <summary>
    /// Each helper returns null when nothing matches, so the error kind is still reported without a
    /// name.
    /// </summary>
    private static string? Backticked(string msg) => ConstraintInBackticks().Match(msg) is { Success: true } m ? m.Groups[1].Value : null;
    private static string? FirstQuoted(string msg) => SingleQuoted().Match(msg) is { Success: true } m ? m.Groups[1].Value : null;
    private static string? LastQuoted(string msg)
    {
        var matches = SingleQuoted().Matches(msg);
        return matches.Count > 0 ? matches[^1].Groups[1].Value : null;
    }
}
