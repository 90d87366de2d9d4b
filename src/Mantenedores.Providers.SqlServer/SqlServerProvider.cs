/*
 * Connects the shared provider contract to SQL Server through Microsoft.Data.SqlClient. It creates
 * connections, adds a pool size to connection strings, and reads version and collation properties
 * so callers can compare the server against MinimumVersion. It also maps SqlException numbers to
 * the shared error kinds, taking constraint or column names from quoted parts of the message. The
 * dialect and schema provider are each created once per provider instance.
 */
using System;
using System.Text.RegularExpressions;
using Mantenedores.Core.Errors;
using Mantenedores.Core.Providers;
using Microsoft.Data.SqlClient;

namespace Mantenedores.Providers.SqlServer;

public sealed partial class SqlServerProvider : IDatabaseProvider
{
    public static readonly Version MinimumVersion = new(13, 0);  // 2016

    public DatabaseEngine Engine => DatabaseEngine.SqlServer;

    public string DisplayName => "SQL Server";

    public string ExampleConnectionString => "Server=mi-servidor,1433;Database=MiBase;User Id=usuario;Password=***;TrustServerCertificate=True";

    public System.Data.Common.DbConnection CreateConnection(string connectionString) => new SqlConnection(connectionString);

    public string ApplyPool(string connectionString, PoolOptions pool)
    {
        System.Data.Common.DbConnectionStringBuilder builder = new() { ConnectionString = connectionString };
        // Both spellings of the pool-size key are passed, so the helper can recognise either one
        // in the caller's string.
        PoolOptions.SetIfMissing(builder, pool.MaxSize, "Max Pool Size", "MaxPoolSize");
        return builder.ConnectionString;
    }

    public async System.Threading.Tasks.Task<ServerInfo> GetServerInfoAsync(System.Data.Common.DbConnection connection, System.Threading.CancellationToken ct)
    {
        System.Data.Common.DbCommand cmd = connection.CreateCommand();
        await using (cmd)
        {
            cmd.CommandText = "SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)), CAST(SERVERPROPERTY('Edition') AS nvarchar(128)), "
                + "CAST(SERVERPROPERTY('Collation') AS nvarchar(128)), CAST(DATABASEPROPERTYEX(DB_NAME(), 'Collation') AS nvarchar(128))";
            System.Data.Common.DbDataReader reader = await cmd.ExecuteReaderAsync(ct);
            await using (reader)
            {
                // The query has no FROM clause, so it returns one row, which is read without
                // checking.
                await reader.ReadAsync(ct);
                // ProductVersion has several parts, e.g. 15.0.2000.5, and only major.minor (15.0)
                // is kept for the comparison.
                Version full = Version.Parse(reader.GetString(0));
                return new ServerInfo(
                    DisplayName,
                    new Version(full.Major, full.Minor),
                    MinimumVersion,
                    new System.Collections.Generic.Dictionary<string, string>
                    {
                        ["ProductVersion"] = reader.GetString(0),
                        ["Edition"] = reader.GetString(1),
                        ["ServerCollation"] = reader.GetString(2),
                        ["DatabaseCollation"] = reader.IsDBNull(3) ? "" : reader.GetString(3),
                    });
            }
        }
    }

    private const int ColumnPermissionDenied = 230;

    public DbErrorInfo ClassifyError(System.Data.Common.DbException exception)
    {
        // Only SqlException has a Number, so any other DbException is Unknown.
        return exception is not SqlException ex
            ? DbErrorInfo.Unknown
            : ex.Number switch
            {
                2627 => new DbErrorInfo(DbErrorKind.Unique, Quoted(ex.Message, 0), null),
                2601 => new DbErrorInfo(DbErrorKind.Unique, Quoted(ex.Message, 1), null),
                547 => new DbErrorInfo(DbErrorKind.ForeignKeyOrCheck, DoubleQuoted(ex.Message, 0), null),
                515 => new DbErrorInfo(DbErrorKind.NotNull, null, Quoted(ex.Message, 0)),
                229 or ColumnPermissionDenied => new DbErrorInfo(DbErrorKind.PermissionDenied, null, null),
                207 or 208 => new DbErrorInfo(DbErrorKind.SchemaMismatch, null, null),
                _ => DbErrorInfo.Unknown,
            };
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"'([^']*)'")]
    private static partial System.Text.RegularExpressions.Regex SingleQuotes();

    [System.Text.RegularExpressions.GeneratedRegex("\"([^\"]*)\"")]
    private static partial System.Text.RegularExpressions.Regex DoubleQuotes();

    private static string? Quoted(string message, int index) => Nth(SingleQuotes().Matches(message), index);

    private static string? DoubleQuoted(string message, int index) => Nth(DoubleQuotes().Matches(message), index);

    /// <summary>
    /// When the message has fewer quoted parts than asked for, the result is null rather than an
    /// exception.
    /// </summary>
    private static string? Nth(System.Text.RegularExpressions.MatchCollection m, int i) => m.Count <= i ? null : m[i].Groups[1].Value;

    public ISqlDialect Dialect { get; } = new SqlServerDialect();

    public ISchemaProvider Schema { get; } = new SqlServerSchemaProvider();
}
