namespace NOCDashboard.Shared.Enums;

/// <summary>
/// Loading is member zero, so a widget reads as Loading until InitializeAsync sets Ready.
/// </summary>
public enum WidgetState
{
    Loading,
    Ready
}
