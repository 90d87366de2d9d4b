namespace Mantenedores.Core.Schema;

/// <summary>How a unique set is enforced physically.</summary>
public enum KeyKind { PrimaryKey, Unique, ForeignKey }

/// <summary>Procedure (non-query) vs function (scalar).</summary>
public enum RoutineKind { Procedure, Function }
