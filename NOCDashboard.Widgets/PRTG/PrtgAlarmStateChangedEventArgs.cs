/*
 * Builds the event data for an alarm state change: the state, sensor counts and message are stored
 * as given, and both ID lists become de-duplicated arrays in ascending order, keeping zero and
 * negative IDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NOCDashboard.Widgets.PRTG;

public sealed class PrtgAlarmStateChangedEventArgs : EventArgs
{
    public PrtgAlarmStateChangedEventArgs(
        PrtgAlarmState state,
        int totalSensors,
        int problemSensors,
        string message,
        IEnumerable<int>? problemSensorIds = null,
        IEnumerable<int>? recoveredSensorIds = null)
    {
        State = state;
        TotalSensors = totalSensors;
        // This count is not checked against ProblemSensorIds, so it can differ from that list's
        // length.
        ProblemSensors = problemSensors;
        Message = message;

        // A null list gives an empty array; for example, {7, 2, 7} becomes {2, 7}.
        ProblemSensorIds = (problemSensorIds ?? Array.Empty<int>())
            .Distinct()
            .OrderBy(x => x)
            .ToArray();

        RecoveredSensorIds = (recoveredSensorIds ?? Array.Empty<int>())
            .Distinct()
            .OrderBy(x => x)
            .ToArray();
    }

    public PrtgAlarmState State { get; }
    public int TotalSensors { get; }
    public int ProblemSensors { get; }
    public string Message { get; }
    public IReadOnlyCollection<int> ProblemSensorIds { get; }
    public IReadOnlyCollection<int> RecoveredSensorIds { get; }
}
