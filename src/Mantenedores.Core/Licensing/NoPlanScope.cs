namespace Mantenedores.Core.Licensing;

/// <summary>
/// El alcance del plan que no restringe: siempre <see cref="PlanAccess.All"/>.
/// </summary>
public sealed class NoPlanScope : IPlanScope
{
    /// <summary>
    /// Completes synchronously. SelectAllIfFitsAsync keeps its default, so it also returns All.
    /// </summary>
    public ValueTask<PlanAccess> CurrentAsync(CancellationToken ct) => ValueTask.FromResult(PlanAccess.All);
}
