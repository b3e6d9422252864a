using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Xunit;

namespace ClientPlugins.Tests;

public class OutlookCalendarTests
{
    [Fact]
    public void PluginRegistersTheTimelineWithItsLoaderFetcherWizardAndSourceType()
    {
        var registry = TestHost.Start(TestHost.NewFolder()).Registry;

        var timeline = Assert.IsType<OutlookCalendarTimeline>(registry.Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.SourceTypeName));
        Assert.Equal(OutlookCalendarPlugin.SourceTypeName, timeline.SourceTypeName);
        Assert.IsType<OutlookCalendarDayViewLoader>(registry.DayViewLoaders[OutlookCalendarPlugin.TimelineTypeName]);
        Assert.IsType<OutlookCalendarActivityFetcher>(registry.ActivityFetchers[OutlookCalendarPlugin.TimelineTypeName]);
        Assert.Equal(typeof(AddOutlookCalendarSourceTimelineViewModel), registry.WizardFactories[OutlookCalendarPlugin.TimelineTypeName].Method.ReturnType);
        Assert.Equal(WebTopics.HelpAddOutlookTimeline, registry.SourceTypes[OutlookCalendarPlugin.SourceTypeName].HelpTopic);
    }

    [Fact]
    public void LoaderReportsEachTimelinesErrorThroughItsOwnCallback()
    {
        var registry = TestHost.Start(TestHost.NewFolder()).Registry;
        var first = registry.Create(OutlookCalendarPlugin.TimelineTypeName, null);
        var second = registry.Create(OutlookCalendarPlugin.TimelineTypeName, null);
        var reports = new List<(Dictionary<Timeline, DayViewLoadResult> result, Exception error)>();
        // One callback is expected per timeline. The bounded wait makes a missing callback fail
        // the test instead of hanging it.
        using var done = new CountdownEvent(2);

        registry.DayViewLoaders[OutlookCalendarPlugin.TimelineTypeName].BeginLoad(
            new Dictionary<Timeline, object> { [first] = null, [second] = null }, DateTime.Today, DateTime.Today.AddDays(1),
            (result, error) => { lock (reports) reports.Add((result, error)); done.Signal(); });

        Assert.True(done.Wait(TimeSpan.FromSeconds(10)));
        // Callbacks may come in any order. Each result holds only its own timeline.
        Assert.Equal(new[] { first, second }, reports.Select(r => r.result.Keys.Single()).ToHashSet());
        Assert.All(reports, r => Assert.NotNull(r.error));
        Assert.All(reports, r => Assert.Null(r.result.Values.Single()));
    }

    [Fact]
    public void GroupIsTheFirstCategorysGroupOrTheCalendarsDefault()
    {
        var groups = new OutlookGroups();
        // With no groups and no default group, the lookup throws.
        Assert.Throws<Exception>(() => groups.GetGroup("Travel"));
        var travel = new Group { DisplayName = "Travel" };
        var calendar = new Group { DisplayName = "Calendar" };
        groups.Add(travel);
        groups.SetDefaultGroup(new Group());
        // The second default replaces the first. The count of 2 shows it was not added.
        groups.SetDefaultGroup(calendar);

        Assert.Equal(2, groups.Count);
        // Only the first comma-separated category counts, with spaces trimmed. Matching is
        // case-sensitive, so "travel" and "" fall back to the default.
        Assert.Same(travel, groups.GetGroup(" Travel , Client A"));
        Assert.Same(calendar, groups.GetGroup("Client A, Travel"));
        Assert.Same(calendar, groups.GetGroup("travel"));
        Assert.Same(calendar, groups.GetGroup(""));
    }

    [Fact]
    public void OutlookColorsMapOnlyFromZeroToTwentyFive()
    {
        Assert.Equal(Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(224, 224, 224), OutlookGroups.MapOutlookColorToColor(0));
        Assert.Equal(Finkit.ManicTime.Shared.Helpers.ColorHelper.RgbValuesToColor(154, 195, 222), OutlookGroups.MapOutlookColorToColor(24));
        // Valid values run from 0 to 25 inclusive. 26 and -1 both throw.
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(-1));
    }
}
