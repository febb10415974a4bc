using System;

namespace NOCDashboard.Widgets.HPE;

/// <summary>
/// Event data for a change of the iLO alarm state.
/// Carries the new state along with a server count summary and a message.
/// </summary>
public sealed class HpeIloAlarmStateChangedEventArgs : EventArgs
{
    /// <summary>
    /// Stores the values exactly as passed: neither count is checked for being non-negative or for
    /// problem servers not exceeding the total, and a null message is kept as null.
    /// </summary>
    public HpeIloAlarmStateChangedEventArgs(HpeIloAlarmState state,
                                            int totalServers,
                                            int problemServers,
                                            string message)
    {
        State          = state;
        TotalServers   = totalServers;
        ProblemServers = problemServers;
        Message        = message;
    }

    /// <summary>
    /// All properties are get-only, so handlers share one unchanging snapshot of the alarm change.
    /// </summary>
    public HpeIloAlarmState State         { get; }
    public int              TotalServers  { get; }
    public int              ProblemServers { get; }
    public string           Message       { get; }
}
