using Mantenedores.Core.Security;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Mantenedores.Core.Audit;

/// <summary>
/// Visibility of the journal: what a constrained user may see, derived from
/// the data permissions they already hold.
/// </summary>
public static class AuditAccess
{
    /// <summary>
    /// The most a user may query for. An unrestricted user gets the query
    /// unchanged. A constrained one gets entries narrowed to connections and
    /// tables they may view — a connection is listed whole only when every
    /// audited table under it is viewable.
    /// </summary>
    public static AuditQuery Restrict(AuditQuery query, UserAccess access, IReadOnlyList<AuditTable> audited)
    {
        if (access.Unrestricted) return query;

        var conns = new List<string>();
        var tables = new List<AuditTable>();
        // Connections are grouped ignoring case. A connection with no viewable table adds nothing
        // to either list.
        foreach (var connGroup in audited.GroupBy(t => t.Connection, StringComparer.OrdinalIgnoreCase))
        {
            var visible = connGroup
                .Where(t => access.Table(t.Connection, t.Schema, t.Table).HasFlag(DataOperation.View))
                .ToList();
            if (visible.Count == connGroup.Count())
                conns.Add(connGroup.Key);          // every table viewable → whole database
            else
                tables.AddRange(visible);          // partial → exact per-table list
        }
        // Both lists are set even when empty, so a user who can view nothing matches no entry in
        // Allows.
        return query with { AllowedConnections = conns, AllowedTables = tables };
    }

    /// <summary>Case-insensitive membership test for the same restriction.</summary>
    public static bool Allows(AuditQuery q, AuditEntry e)
    {
        // Only when both lists are null does the query count as unrestricted.
        if (q.AllowedConnections is null && q.AllowedTables is null) return true; // unrestricted
        if (q.AllowedConnections?.Contains(e.Connection, StringComparer.OrdinalIgnoreCase) == true) return true;
        // The connection matches ignoring case, but schema and table are compared ordinally.
        return q.AllowedTables?.Any(t => string.Equals(t.Connection, e.Connection, StringComparison.OrdinalIgnoreCase)
            && t.Schema == e.Schema && t.Table == e.Table) == true;
    }

    /// <summary>
    /// The entry as one user must see it: every JSON change set passes
    /// through the per-column View gate (hidden columns removed, not masked).
    /// Link entries pass unchanged.
    /// </summary>
    public static AuditEntry Mask(AuditEntry entry, UserAccess access)
    {
        if (access.Unrestricted) return entry;
        return entry with
        {
            OldValues = Filter(entry.OldValues),
            NewValues = Filter(entry.NewValues)
        };

        string? Filter(string? json)
        {
            // Null or non-object JSON passes through unchanged.
            if (json is null || JsonNode.Parse(json) is not JsonObject obj) return json;
            if (entry.Operation == AuditOperation.Links) return json;
            // Names are copied first because the object cannot be changed while it is being
            // enumerated.
            foreach (var name in obj.Select(kv => kv.Key).ToList())
                if (!access.Column(entry.Connection, entry.Schema, entry.Table, name)
                        .HasFlag(DataOperation.View)) obj.Remove(name);
            return obj.ToJsonString(new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
    }

    /// <summary>
    /// A masked update has nothing visible left to show. Only updates are
    /// ever excluded.
    /// </summary>
    public static bool IsEmptyForUser(AuditEntry masked)
    {
        return masked.Operation == AuditOperation.Update
            && IsEmpty(masked.OldValues) && IsEmpty(masked.NewValues);

        // Whitespace around "{}" still counts as empty.
        static bool IsEmpty(string? json) => json is null || json.Trim() is "{}" or "";
    }
}
