using System;
using System.Collections.Generic;
using System.Linq;

namespace NOCDashboard.Widgets.PRTG;

public sealed class PrtgSensorIgnoreSettingsChangedEventArgs : EventArgs
{
    public PrtgSensorIgnoreSettingsChangedEventArgs(IEnumerable<int> ignoredSensorIds)
    {
        // Zero and negative ids are dropped, so {5,0,-2,5,1} yields [1,5]; null yields an empty
        // list.
        IgnoredSensorIds = (ignoredSensorIds ?? Array.Empty<int>())
            .Where(x => x > 0)
            .Distinct()
            .OrderBy(x => x)
            .ToArray();
    }

    public IReadOnlyCollection<int> IgnoredSensorIds { get; }
}
