/*
 * Keeps widget configurations in the order they were added, exposes them as a read-only list and
 * removes them by id.
 */
using NOCDashboard.Shared.Models;

namespace NOCDashboard.Core.Widgets
{
    public class WidgetManager
    {
        private readonly List<WidgetConfiguration> _widgets
            = new();

        public IReadOnlyList<WidgetConfiguration> Widgets
            => _widgets;

        public void Add(WidgetConfiguration widget)
        {
            _widgets.Add(widget);
        }

        public void Remove(string id)
        {
            // Add never checks ids, so duplicates can exist; only the first match goes, and an
            // unknown id changes nothing.
            var widget = _widgets.FirstOrDefault(
                x => x.Id == id);

            if (widget != null)
            {
                _widgets.Remove(widget);
            }
        }

        public void Clear()
        {
            _widgets.Clear();
        }
    }
}
