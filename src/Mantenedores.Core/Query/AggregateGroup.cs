using System.Text.Json.Serialization;

namespace Mantenedores.Core.Query;

/// <summary>
/// A grouping column, optionally bucketed by date.
/// </summary>
public sealed record AggregateGroup(string Column, DateBucket? Bucket = null, string? Format = null);
