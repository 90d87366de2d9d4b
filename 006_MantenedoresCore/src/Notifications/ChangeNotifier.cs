using Mantenedores.Core.Audit;

namespace Mantenedores.Core.Notifications;

/// <summary>Lo que se notifica de cada guardado con cambios: la tabla, sus reglas de aviso y las entradas
/// de auditoría guardadas.</summary>
public sealed record ChangeNotice(string Connection, string Schema, string Table, string TableLabel,
    TableNotify Notify, IReadOnlyList<AuditEntry> Entries);

/// <summary>Publica los cambios guardados.</summary>
/// <summary>
/// The hand-off from the handler paths to the delivery channel — one per
/// host. Never throw from <see cref="Enqueue"/>. Never await delivery.
/// </summary>
public interface IChangeNotifier
{
    /// <summary>Si el notificador está activo.</summary>
    bool Enabled { get; }

    /// <summary><b>Acumula</b> un aviso en el lote de lo guardado.</summary>
    /// <summary>
    /// Returns nothing, so callers learn no delivery outcome and failures stay inside the notifier.
    /// </summary>
    void Enqueue(ChangeNotice notice);
}

/// <summary>Notificador nulo: no está activo y descarta los avisos.</summary>
public sealed class NoChangeNotifier : IChangeNotifier
{
    /// <summary>
    /// Callers can read this before building a ChangeNotice, so a disabled notifier never costs the
    /// work of collecting entries.
    /// </summary>
    public bool Enabled => false;
    /// <summary>
    /// Discards the notice; nothing is queued or published.
    /// </summary>
    public void Enqueue(ChangeNotice notice) { }
}
