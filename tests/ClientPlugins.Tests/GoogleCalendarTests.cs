using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using Xunit;
using static ClientPlugins.Tests.CalendarServerFixture;

namespace ClientPlugins.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel with each other, so these tests use the
/// shared calendar server one at a time.
/// </summary>
[Collection("calendar server")]
public class GoogleCalendarTests
{
    private static readonly DateTime Day = new(2026, 12, 14);

    /// <summary>
    /// A timeline whose key has the token file a sign-in would have left in the key folder.
    /// </summary>
    private static (HostContainer host, GoogleCalendarTimeline timeline) SignedInTimeline(string accessToken, params string[] calendars)
    {
        var content = TestHost.NewFolder();
        new FileDataStore(Path.Combine(content, "Keys"), true)
            .StoreAsync("key1", new TokenResponse { AccessToken = accessToken, ExpiresInSeconds = 3600, IssuedUtc = DateTime.UtcNow }).Wait();
        var host = TestHost.Start(content);
        var timeline = (GoogleCalendarTimeline)host.Registry.Create(GoogleCalendarPlugin.TimelineTypeName, null);
        timeline.TimelineKey = "key1";
        timeline.CalendarsToShow = calendars;
        return (host, timeline);
    }

    [Fact]
    public void DayViewGivesTheCalendarsEventsClippedWithAllDayEventsInactive()
    {
        var (host, timeline) = SignedInTimeline("t0k3n", "work", "home");
        // A range from the mailbox's times, so "Sync" (09:00-10:00 there) and "Late review" (23:30-01:30)
        // are clipped in any machine zone.
        var from = Local("2026-12-14T09:30");
        // The range runs into the next day, so a single range clips events on both dates.
        var to = Local("2026-12-15T01:00");

        var (activities, error) = LoadDay(host, timeline, from, to);

        Assert.Null(error);
        Assert.Equal(new[]
        {
            Shown("2026-12-14T09:00", "2026-12-14T10:00", from, to, "Sync (Room 4) [Work FF2276D4]"),
            Shown("2026-12-14T23:30", "2026-12-15T01:30", from, to, "Late review [Work FF2276D4]"),
            // The all-day conference shows where it covers the whole range: the 14th and 15th of this machine's days.
            Day <= from && to <= Day.AddDays(2) ? $"{from:dd HH:mm}-{to:dd HH:mm} Conference (Berlin) [Work FF2276D4] inactive" : null,
            Shown("2026-12-14T16:00", "2026-12-14T17:00", from, to, "Dentist (Main St) [Home FF32A852]")
        }.Where(line => line != null), activities.Select(Describe));
        Assert.All(activities, a => Assert.StartsWith(a.Group.GroupId + "-", a.SourceId));
        // The first and last activities come from different calendars, so each calendar gets its
        // own group.
        Assert.NotEqual(activities[0].Group.GroupId, activities[^1].Group.GroupId);
    }

    [Fact]
    public void AnAllDayEventShowsOnlyWhereItCoversTheWholeRange()
    {
        var (host, timeline) = SignedInTimeline("t0k3n", "work");

        bool ShowsConference(DateTime from, DateTime to) =>
            LoadDay(host, timeline, from, to).activities.Any(a => a.DisplayName.StartsWith("Conference"));

        // The conference covers the 14th and 15th. These ranges lie inside it: the 15th from 09:00
        // to 10:00, and the 14th 00:00 to the 16th 00:00 exactly.
        Assert.True(ShowsConference(Day.AddDays(1).AddHours(9), Day.AddDays(1).AddHours(10)));
        Assert.True(ShowsConference(Day, Day.AddDays(2)));
        // Ending on the 17th, or starting on the 13th, goes past the conference, so it is hidden.
        Assert.False(ShowsConference(Day, Day.AddDays(3)));
        Assert.False(ShowsConference(Day.AddDays(-1), Day.AddDays(1)));
    }

    [Theory]
    [InlineData("t0k3n", "nope")]
    [InlineData("wrong", "work")]
    public void AnUnknownCalendarOrAWrongTokenGivesTheError(string accessToken, string calendar)
    {
        var (host, timeline) = SignedInTimeline(accessToken, calendar);

        var (activities, error) = LoadDay(host, timeline, Day, Day.AddDays(1));

        Assert.Null(activities);
        Assert.IsType<Google.GoogleApiException>(error.GetBaseException());
    }

    [Fact]
    public void TheWizardTellsItsViewWhenTheConnectionStatusShowsOrHides()
    {
        var wizard = (AddGoogleCalendarTimelineViewModel)TestHost.Start(TestHost.NewFolder()).Registry.WizardFactories[GoogleCalendarPlugin.TimelineTypeName]();
        var changed = new List<string>();
        wizard.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        wizard.ConnectionStatusVisible = true;
        wizard.ConnectionStatusVisible = false;

        Assert.Equal(2, changed.Count(name => name == nameof(wizard.ConnectionStatusVisible)));
    }

    [Fact]
    public void ActivitiesComeDayByDayNewestFirst()
    {
        var (host, timeline) = SignedInTimeline("t0k3n", "work", "home");
        // Whole days since DateTime.MinValue. The range day - 2 to day + 1 covers the 12th to the
        // 14th, with the end excluded.
        var day = (int)(Day.Ticks / TimeSpan.TicksPerDay);

        var activities = host.Registry.ActivityFetchers[GoogleCalendarPlugin.TimelineTypeName]
            .Enumerate(timeline, day - 2, day + 1, "", default).ToArray();

        Assert.Equal(activities.OrderByDescending(a => a.StartTime.Date), activities);
        var timed = new[]
        {
            ("Dentist (Main St)", "2026-12-14T16:00", "2026-12-14T17:00"), ("Sync (Room 4)", "2026-12-14T09:00", "2026-12-14T10:00"),
            ("Planning", "2026-12-13T14:00", "2026-12-13T15:00"), ("Retro (Room 1)", "2026-12-12T11:00", "2026-12-12T12:00")
        };
        // The days asked for, newest first, each with its timed events, latest ending first.
        var expected = new[] { Day, Day.AddDays(-1), Day.AddDays(-2) }.SelectMany(date => timed
            .Where(e => Overlaps(e.Item2, e.Item3, date, date.AddDays(1))).OrderByDescending(e => Local(e.Item3)).Select(e => e.Item1));
        // Only the timed events are compared, so all-day and other entries don't affect the order
        // being checked.
        Assert.Equal(expected, activities.Select(a => a.DisplayName).Where(name => timed.Any(e => e.Item1 == name)));
    }
}
