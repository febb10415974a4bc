/*
 * Holds one WidgetManager, created with the service and exposed read-only.
 */
using NOCDashboard.Core.Widgets;

namespace NOCDashboard.App.Services
{
    public class DashboardService
    {
        public WidgetManager WidgetManager { get; } = new WidgetManager();

        public DashboardService()
        {
        }
    }
}
