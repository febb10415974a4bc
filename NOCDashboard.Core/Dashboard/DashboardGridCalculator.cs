/*
 * Turns a widget's grid placement, given in cells, into pixel bounds: the available width is split
 * into equal columns with fixed gaps between them, while rows keep a fixed height.
 */
using NOCDashboard.Shared.Models;

namespace NOCDashboard.Core.Dashboard
{
    public class DashboardGridCalculator
    {
        public int Columns { get; }
        public int RowHeight { get; }
        public int Gap { get; }

        public DashboardGridCalculator(
            int columns = 24,
            int rowHeight = 80,
            int gap = 12)
        {
            Columns = columns;
            RowHeight = rowHeight;
            Gap = gap;
        }

        public WidgetPixelBounds Calculate(
            WidgetConfiguration config,
            double availableWidth)
        {
            // With the defaults and 1476 pixels available, the 23 gaps take 276, which leaves 1200
            // for 24 columns of 50 each.
            double columnWidth =
                (availableWidth
                    - ((Columns - 1) * Gap))
                / Columns;

            double x =
                config.Column *
                (columnWidth + Gap);

            int y =
                config.Row *
                (RowHeight + Gap);

            // A span of n cells also covers the n−1 gaps inside it, so three 50-pixel columns give
            // 174 pixels.
            double width =
                config.Width * columnWidth
                + ((config.Width - 1) * Gap);

            int height =
                config.Height * RowHeight
                + ((config.Height - 1) * Gap);

            return new WidgetPixelBounds(
                x,
                y,
                width,
                height);
        }
    }
}
