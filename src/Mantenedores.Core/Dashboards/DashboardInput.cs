/*
 * Immutable value holding a dashboard's name, optional description, widgets and shares.
 */
using System.Collections.Generic;

namespace Mantenedores.Core.Dashboards;

public sealed record DashboardInput(
    string Name,
    string? Description,
    IReadOnlyList<DashboardWidget> Widgets,
    IReadOnlyList<DashboardShare> Shares
);
