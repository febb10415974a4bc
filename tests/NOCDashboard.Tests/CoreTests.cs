/*
 * Tests the core pieces: the grid maths, WidgetManager's removal rules, a widget's starting state,
 * and RefreshService's start, stop and failure handling. The refresh tests poll for up to five
 * seconds for the first refresh instead of waiting a fixed time.
 */
using NOCDashboard.Core.Dashboard;
using NOCDashboard.Core.Refresh;
using NOCDashboard.Core.Widgets;
using NOCDashboard.Shared.Enums;
using NOCDashboard.Shared.Interfaces;
using NOCDashboard.Shared.Models;

namespace NOCDashboard.Tests;

public class CoreTests
{
    [Fact]
    public void GridCalculatorGivesTheFiguresOfItsComments()
    {
        var config = new WidgetConfiguration { Column = 1, Row = 2, Width = 2, Height = 3 };

        WidgetPixelBounds bounds = new DashboardGridCalculator().Calculate(config, 1200);

        // Column 1 at 50.5 and Row 2 at 184 mean a column step of 50.5 and a row step of 92 at
        // width 1200. These are the steps MainWindow's snapping divides by.
        Assert.Equal(new WidgetPixelBounds(50.5, 184, 89, 264), bounds);
    }

    [Fact]
    public void WidgetManagerRemovesFirstMatchOnlyIgnoresUnknownAndClears()
    {
        var manager = new WidgetManager();
        var first = new WidgetConfiguration { Id = "a" };
        var second = new WidgetConfiguration { Id = "a" };
        var other = new WidgetConfiguration { Id = "b" };
        manager.Add(first);
        manager.Add(second);
        manager.Add(other);

        // Two entries share Id "a", and only the first is removed. An unknown Id is no error.
        manager.Remove("a");
        manager.Remove("unknown");
        Assert.Equal([second, other], manager.Widgets);

        manager.Clear();
        Assert.Empty(manager.Widgets);
    }

    [Fact]
    public async Task InitializeAsyncSetsReady()
    {
        var widget = new PlainWidget();
        Assert.Equal(WidgetState.Loading, widget.State);

        await widget.InitializeAsync();

        Assert.Equal(WidgetState.Ready, widget.State);
    }

    [Fact]
    public async Task RefreshServiceRefreshesAfterStartAndNoMoreAfterStop()
    {
        var counter = new CountingRefreshable();
        var service = new RefreshService(1);
        service.Register(counter);

        service.Start();
        for (int i = 0; i < 50 && counter.Count == 0; i++)
            await Task.Delay(100);
        service.Stop();
        // Lets any refresh already under way finish before the count is taken.
        await Task.Delay(200);
        int countAtStop = counter.Count;
        // More than a second with no new refresh shows that the timer has really stopped.
        await Task.Delay(1500);

        Assert.True(countAtStop > 0);
        Assert.Equal(countAtStop, counter.Count);
    }

    [Fact]
    public async Task RefreshServiceGoesOnPastAWidgetThatThrows()
    {
        var counter = new CountingRefreshable();
        var service = new RefreshService(1);
        // The throwing widget is registered first, so the counter can only advance if
        // RefreshService carries on past the exception.
        service.Register(new ThrowingRefreshable());
        service.Register(counter);

        service.Start();
        for (int i = 0; i < 50 && counter.Count == 0; i++)
            await Task.Delay(100);
        service.Stop();

        Assert.True(counter.Count > 0);
    }

    private sealed class ThrowingRefreshable : IRefreshable
    {
        /// <summary>
        /// Throws before any Task is returned, so the service must catch a direct exception, not
        /// just a faulted task.
        /// </summary>
        public Task RefreshAsync() => throw new HttpRequestException("network down");
    }

    /// <summary>
    /// Adds nothing, so the test sees only WidgetBase's own state handling.
    /// </summary>
    private sealed class PlainWidget : WidgetBase
    {
    }

    private sealed class CountingRefreshable : IRefreshable
    {
        public int Count;

        public Task RefreshAsync()
        {
            // Interlocked, because RefreshService may call from another thread while the test
            // reads Count.
            Interlocked.Increment(ref Count);
            return Task.CompletedTask;
        }
    }
}
