/*
 * Dashboard views plus create permission, used count, optional limit and widget limit.
 */
using System.Collections.Generic;

namespace Mantenedores.Core.Dashboards;

public sealed record DashboardList(
    IReadOnlyList<DashboardView> Items,
    bool CanCreate,
    int Used,
    int? Limit,
    int WidgetLimit
);
