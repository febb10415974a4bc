/*
 * Three command states: Healthy, Problem and Error, without Loading.
 */
namespace NOCDashboard.Widgets.Terminal;

public enum CommandAlarmState
{
    Healthy,
    Problem,
    Error
}
