using ClientPlugins.Timelines.GoogleCalendar;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using Xunit;
using static ClientPlugins.Tests.CalendarServerFixture;

namespace ClientPlugins.Tests;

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
        var from = Local("2026-12-14T09:30");

        var (activities, error) = LoadDay(host, timeline, from, Day.AddDays(1));

        Assert.Null(error);
        Assert.Equal(new[]
        {
            $"{from:dd HH:mm}-{Local("2026-12-14T10:00"):dd HH:mm} Sync (Room 4) [Work FF2276D4]",
            $"{Local("2026-12-14T23:30"):dd HH:mm}-15 00:00 Late review [Work FF2276D4]",
            $"{from:dd HH:mm}-15 00:00 Conference (Berlin) [Work FF2276D4] inactive",
            $"{Local("2026-12-14T16:00"):dd HH:mm}-{Local("2026-12-14T17:00"):dd HH:mm} Dentist (Main St) [Home FF32A852]"
        }, activities.Select(Describe));
        Assert.All(activities, a => Assert.StartsWith(a.Group.GroupId + "-", a.SourceId));
        Assert.NotEqual(activities[0].Group.GroupId, activities[3].Group.GroupId);
    }

    [Fact]
    public void AnAllDayEventShowsOnlyWhereItCoversTheWholeRange()
    {
        var (host, timeline) = SignedInTimeline("t0k3n", "work");

        bool ShowsConference(DateTime from, DateTime to) =>
            LoadDay(host, timeline, from, to).activities.Any(a => a.DisplayName.StartsWith("Conference"));

        Assert.True(ShowsConference(Day.AddDays(1).AddHours(9), Day.AddDays(1).AddHours(10)));
        Assert.True(ShowsConference(Day, Day.AddDays(2)));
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
    public void ActivitiesComeDayByDayNewestFirst()
    {
        var (host, timeline) = SignedInTimeline("t0k3n", "work", "home");
        var day = (int)(Day.Ticks / TimeSpan.TicksPerDay);

        var activities = host.Registry.ActivityFetchers[GoogleCalendarPlugin.TimelineTypeName]
            .Enumerate(timeline, day - 2, day + 1, "", default).ToArray();

        Assert.Equal(activities.OrderByDescending(a => a.StartTime.Date), activities);
        var timed = new[] { "Dentist (Main St)", "Sync (Room 4)", "Planning", "Retro (Room 1)" };
        Assert.Equal(timed, activities.Select(a => a.DisplayName).Where(timed.Contains));
    }
}
