/*
 * Builds the event data for changed sensor ignore settings by turning both ID lists into arrays
 * that keep only positive IDs, once each, in ascending order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NOCDashboard.Widgets.PRTG;

public sealed class PrtgSensorIgnoreSettingsChangedEventArgs : EventArgs
{
    public PrtgSensorIgnoreSettingsChangedEventArgs(
        IEnumerable<int> ignoredSensorIds,
        IEnumerable<int>? recoveryPendingSensorIds = null)
    {
        // A null list gives an empty array; for example, {5, 0, 3, 5, -2} becomes {3, 5}.
        IgnoredSensorIds = (ignoredSensorIds ?? Array.Empty<int>())
            .Where(x => x > 0)
            .Distinct()
            .OrderBy(x => x)
            .ToArray();

        RecoveryPendingSensorIds = (recoveryPendingSensorIds ?? Array.Empty<int>())
            .Where(x => x > 0)
            .Distinct()
            .OrderBy(x => x)
            .ToArray();
    }

    public IReadOnlyCollection<int> IgnoredSensorIds { get; }
    public IReadOnlyCollection<int> RecoveryPendingSensorIds { get; }
}
