namespace Mantenedores.Core.Errors;

/// <summary>The database operation an error is described as happening on.</summary>
public enum DbOperation { Insert, Update, Delete, Read }
