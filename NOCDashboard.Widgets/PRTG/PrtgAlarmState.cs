/*
 * Five alarm states, adding Recovery after the usual four.
 */
namespace NOCDashboard.Widgets.PRTG;

public enum PrtgAlarmState
{
    Loading,
    Healthy,
    Problem,
    Error,
    Recovery
}
