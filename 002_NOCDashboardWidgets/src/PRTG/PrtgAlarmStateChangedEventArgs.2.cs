using System;
using System.Collections.Generic;
using System.Linq;

namespace NOCDashboard.Widgets.PRTG;

public sealed class PrtgAlarmStateChangedEventArgs : EventArgs
{
    /// <summary>
    /// Both id lists are optional; readers always get a non-null, sorted, duplicate-free array.
    /// </summary>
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
        ProblemSensors = problemSensors;
        Message = message;
        // Null lists become empty, and duplicates collapse, so {7,3,7} yields [3,7].
        // ProblemSensors is passed in separately and is not derived from this list.
        ProblemSensorIds = (problemSensorIds ?? Array.Empty<int>()).Distinct().OrderBy(x => x).ToArray();
        RecoveredSensorIds = (recoveredSensorIds ?? Array.Empty<int>()).Distinct().OrderBy(x => x).ToArray();
    }

    public PrtgAlarmState State { get; }
    public int TotalSensors { get; }
    public int ProblemSensors { get; }
    public string Message { get; }
    public IReadOnlyCollection<int> ProblemSensorIds { get; }
    public IReadOnlyCollection<int> RecoveredSensorIds { get; }
}
