/*
 * Four customer usage states: Loading, Healthy, Problem and Error.
 */
namespace NOCDashboard.Widgets.PRTG;

public enum CustomerUsageAlarmState
{
    Loading,
    Healthy,
    Problem,
    Error
}
