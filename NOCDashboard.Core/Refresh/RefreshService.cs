using System.Timers;
using NOCDashboard.Shared.Interfaces;

namespace NOCDashboard.Core.Refresh
{
    public class RefreshService
    {
        private readonly System.Timers.Timer _timer;

        private readonly List<IRefreshable> _widgets = new();

        /// <summary>
        /// Interval is in milliseconds, so 30 seconds becomes 30000.
        /// </summary>
        public RefreshService(int seconds = 30)
        {
            _timer = new System.Timers.Timer(
                seconds * 1000);

            _timer.Elapsed += TimerElapsed;
        }

        public void Register(
            IRefreshable widget)
        {
            _widgets.Add(widget);
        }

        public void Start()
        {
            _timer.Start();
        }

        public void Stop()
        {
            _timer.Stop();
        }

        /// <summary>
        /// Widgets refresh one after another, each awaited before the next starts. Elapsed can fire
        /// again while a slow pass is still running, so passes may overlap. A widget whose refresh
        /// throws is passed over, so the exception can't escape this async void handler.
        /// </summary>
        private async void TimerElapsed(
            object? sender,
            ElapsedEventArgs e)
        {
            foreach (
                var widget
                in _widgets)
            {
                try
                {
                    await widget.RefreshAsync();
                }
                catch
                {
                }
            }
        }
    }
}
