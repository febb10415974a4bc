/*
 * What a dashboard widget exposes: identity, title, load state and an asynchronous start-up step.
 */
using NOCDashboard.Shared.Enums;

namespace NOCDashboard.Shared.Interfaces;

public interface IWidget
{
    Guid Id { get; }
    string Title { get; }
    WidgetState State { get; }

    Task InitializeAsync();
}
