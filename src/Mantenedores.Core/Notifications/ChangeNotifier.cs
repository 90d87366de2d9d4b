using Mantenedores.Core.Audit;

namespace Mantenedores.Core.Notifications;

/// <summary>Lo que se notifica de cada guardado con cambios: la tabla, sus reglas de aviso y las entradas
/// de auditoría guardadas.</summary>
public sealed record ChangeNotice(string Connection, string Schema, string Table, string TableLabel,
    TableNotify Notify, IReadOnlyList<AuditEntry> Entries);

/// <summary>
/// Publica los cambios guardados: pasa lo que dejan las rutas al canal de entrega, uno por host.
/// <see cref="Enqueue"/> nunca lanza y nunca espera la entrega.
/// </summary>
public interface IChangeNotifier
{
    /// <summary>Si el notificador está activo.</summary>
    bool Enabled { get; }

    /// <summary>
    /// <b>Acumula</b> un aviso en el lote de lo guardado. No devuelve nada: quien llama no conoce el
    /// resultado de la entrega y los fallos quedan dentro del notificador.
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
