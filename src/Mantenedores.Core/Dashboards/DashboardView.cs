/*
 * Pairs a dashboard with the viewer's edit, delete, share, lock and public-access flags.
 */
namespace Mantenedores.Core.Dashboards;

public sealed record DashboardView(
    Dashboard Dashboard,
    bool CanEdit,
    bool CanDelete,
    bool CanShare,
    bool Locked,
    bool IsPublic = false);
