/*
 * Base class for widgets: each instance gets its own new Guid, InitializeAsync sets State to
 * Ready, and RefreshAsync does nothing unless a subclass overrides it.
 */
using NOCDashboard.Shared.Interfaces;
using NOCDashboard.Shared.Enums;

namespace NOCDashboard.Core.Widgets;

public abstract class WidgetBase : IWidget, IRefreshable
{
    public Guid Id { get; } = Guid.NewGuid();
    public virtual string Title => "Widget";
    /// <summary>
    /// Only this class and its subclasses can set State; until InitializeAsync runs, it holds the
    /// enum's default value.
    /// </summary>
    public WidgetState State { get; protected set; }

    public virtual async Task InitializeAsync()
    {
        State = WidgetState.Ready;
        await Task.CompletedTask;
    }

    public virtual async Task RefreshAsync()
    {
        await Task.CompletedTask;
    }
}
