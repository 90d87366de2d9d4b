namespace Mantenedores.Core.Audit;

/// <summary>
/// The operation behind an audit row as the journal records it.
/// </summary>
public enum AuditOperation { Create, Update, Delete, Import, Links, Action }
