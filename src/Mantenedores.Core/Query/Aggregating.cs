using Mantenedores.Core.Schema;

namespace Mantenedores.Core.Query;

/// <summary>Aggregate functions of a view.</summary>
public enum AggregateFunction { Count, CountDistinct, Sum, Avg, Min, Max }

/// <summary>Ordering of a view's aggregate result.</summary>
public enum AggregateOrder { Key, ValueDesc, ValueAsc }

/// <summary>Calendar buckets of a view's date grouping.</summary>
public enum DateBucket { Day, Week, Month, Quarter, Year }
