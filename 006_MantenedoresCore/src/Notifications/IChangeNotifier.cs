namespace Mantenedores.Core.Notifications;

/// <summary>
/// The hand-off from the handler paths to the delivery channel — one per
/// host. Never throw from <see cref="Enqueue"/>. Never await delivery.
/// </summary>
public interface IChangeNotifier
{
    bool Enabled { get; }
    /// <summary>
    /// Returns nothing, so callers learn no delivery outcome and failures stay inside the notifier.
    /// </summary>
    void Enqueue(ChangeNotice notice);
}
