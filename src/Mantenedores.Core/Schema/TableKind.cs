namespace Mantenedores.Core.Schema;

/// <summary>Whether a schema member is a real table or a view.</summary>
public enum TableKind { Table, View }
