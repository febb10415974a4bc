/*
 * Four alarm states, starting at Loading, then Healthy, Problem or Error.
 */
namespace NOCDashboard.Widgets.HPE;

public enum HpeIloAlarmState
{
    Loading,
    Healthy,
    Problem,
    Error
}
