/*
 * Two states only, Healthy or Problem, with no Loading or Error.
 */
namespace NOCDashboard.Widgets.PRTG;

public enum PrtgLiveGraphAlarmState
{
    Healthy,
    Problem
}
