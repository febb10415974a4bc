/*
 * Something RefreshService calls again and again, one refresh per RefreshAsync call.
 */
namespace NOCDashboard.Shared.Interfaces;

public interface IRefreshable
{
    Task RefreshAsync();
}
