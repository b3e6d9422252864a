using ClientPlugins.Timelines.ExchangeCalendar;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using System.ServiceModel.Security;
using System.Text;
using Xunit;
using static ClientPlugins.Tests.CalendarServerFixture;

namespace ClientPlugins.Tests;

/// <summary>
/// The tests share the calendar server fixture, and tests in one collection do not run in parallel.
/// </summary>
[Collection("calendar server")]
public class ExchangeCalendarTests
{
    private static readonly DateTime Day = new(2026, 12, 14);

    // The end of the day views: one in the morning of the next day in the mailbox zone, so "Late review"
    // (23:30-01:30 there) is clipped in any machine zone.
    private static readonly DateTime To = Local("2026-12-15T01:00");

    /// <summary>
    /// The default calendar's events in the day view from Day to To as Describe shows them, with the
    /// group's name and colour and the all-day conference's line as given.
    /// </summary>
    private static IEnumerable<string> WorkCalendar(string group, string conference) => new[]
    {
        Shown("2026-12-14T09:00", "2026-12-14T10:00", Day, To, $"Sync, location: 'Room 4', category: A, B [{group}]"),
        Shown("2026-12-14T23:30", "2026-12-15T01:30", Day, To, $"Late review [{group}]"),
        conference,
        Shown("2026-12-13T14:00", "2026-12-13T15:00", Day, To, $"Planning, category: Team [{group}]"),
        Shown("2026-12-12T11:00", "2026-12-12T12:00", Day, To, $"Retro, location: 'Room 1' [{group}]")
    }.Where(line => line != null);

    /// <summary>
    /// This starts a host with a timeline holding a token valid for one more hour. With no
    /// calendars given, SelectedCalendars is null.
    /// </summary>
    private static (HostContainer host, ExchangeCalendarTimeline timeline) TokenTimeline(string accessToken, params string[] selectedCalendars)
    {
        var host = TestHost.Start(TestHost.NewFolder());
        var timeline = (ExchangeCalendarTimeline)host.Registry.Create(ExchangeCalendarPluginServiceConfigurator.ExchangeCalendarSourceId, null);
        timeline.AccessToken = accessToken;
        timeline.ValidUntilUtc = DateTime.UtcNow.AddHours(1).ToString("o");
        timeline.SerializedTokenCache = [1, 2, 3];
        timeline.SelectedCalendars = selectedCalendars.Length == 0 ? null : selectedCalendars;
        return (host, timeline);
    }

    [Fact]
    public void DayViewGivesTheSelectedCalendarsEventsOneGroupPerCalendar()
    {
        var (host, timeline) = TokenTimeline("t0k3n", "work", "home");

        var (activities, error) = LoadDay(host, timeline, Day, To);

        Assert.Null(error);
        // Groups are named by calendar and colour. The all-day conference is cut off at the
        // range's end and marked inactive.
        Assert.Equal(WorkCalendar("Work FF2276D4", $"14 00:00-{To:dd HH:mm} Conference, location: 'Berlin' [Work FF2276D4] inactive")
            .Append(Shown("2026-12-14T16:00", "2026-12-14T17:00", Day, To, "Dentist, location: 'Main St' [Home FF32A852]")),
            activities.Select(Describe));
    }

    [Fact]
    public void DayViewWithoutSelectedCalendarsGivesTheDefaultCalendarInOneGroupAndAWrongTokenGivesTheError()
    {
        var (host, timeline) = TokenTimeline("t0k3n");

        var (activities, _) = LoadDay(host, timeline, Day, To);

        // Without selected calendars, all events fall in one "Exchange" group.
        Assert.Equal(WorkCalendar("Exchange FF2276D4", $"14 00:00-{To:dd HH:mm} Conference, location: 'Berlin' [Exchange FF2276D4] inactive"),
            activities.Select(Describe));
        Assert.Single(activities.Select(a => a.Group).Distinct());

        var (wrongHost, wrong) = TokenTimeline("wrong");
        // A rejected token gives no activities, only an error carrying the server's 401.
        var (none, error) = LoadDay(wrongHost, wrong, Day, Day.AddDays(1));
        Assert.Null(none);
        Assert.Contains("401", error.GetBaseException().Message);
    }

    [Fact]
    public void ThePasswordLoginGivesTheDefaultCalendarInOneExchangeGroupAndAWrongPasswordGivesTheError()
    {
        var host = TestHost.Start(TestHost.NewFolder());
        ExchangeCalendarTimeline PasswordTimeline(string password)
        {
            var timeline = (ExchangeCalendarTimeline)host.Registry.Create(ExchangeCalendarPluginServiceConfigurator.ExchangeCalendarSourceId, null);
            timeline.Properties[ExchangeCalendarPluginServiceConfigurator.ExchangeCalendarUserNameId] = "ann@example.org";
            // Protected as the host's IPE keeps it.
            timeline.Properties["EncryptedPassword"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(password));
            return timeline;
        }

        var (activities, error) = LoadDay(host, PasswordTimeline("pw"), Day, To);

        Assert.Null(error);
        // This path keeps an all-day event when its start in this machine's zone is the day's start.
        Assert.Equal(WorkCalendar("Exchange FF2276D4",
                Local("2026-12-14T00:00") == Day ? $"14 00:00-{To:dd HH:mm} Conference, location: 'Berlin' [Exchange FF2276D4] inactive" : null),
            activities.Select(Describe));
        Assert.Single(activities.Select(a => a.Group).Distinct());

        var (none, wrong) = LoadDay(host, PasswordTimeline("bad"), Day, To);
        Assert.Null(none);
        Assert.IsType<MessageSecurityException>(wrong);
    }

    [Fact]
    public void ActivitiesComeDayByDayNewestFirstWithAnAllDayEventOnItsFirstDayOnly()
    {
        var (host, timeline) = TokenTimeline("t0k3n", "work", "home");
        // Enumerate takes whole days counted from 0001-01-01.
        var day = (int)(Day.Ticks / TimeSpan.TicksPerDay);

        var activities = host.Registry.ActivityFetchers[ExchangeCalendarLoaderPluginConstants.TimelineTypeName]
            .Enumerate(timeline, day - 1, day + 2, "", default).ToArray();

        Assert.Equal(activities.OrderByDescending(a => a.StartTime.Date), activities);
        Assert.Equal(new[] { 13, 14 }, activities.Select(a => a.StartTime.Day).Distinct().Order().Take(2));
        Assert.Equal(Day, Assert.Single(activities, a => a.DisplayName.StartsWith("Conference")).StartTime);
        Assert.Contains(activities, a => a.DisplayName == "Planning, category: Team");
    }

    [Fact]
    public void TimesAreReadInTheOwnersZoneAndClippedToTheRange()
    {
        // The item's times carry no zone and are read in Mailbox's zone. Example: 09:00-11:00 in
        // the range 10:00-10:30 gives 10:00-10:30, and a range that only touches the start or the
        // end gives null.
        var item = new CalendarItem
        {
            Start = new CalendarItemTime { DateTime = new DateTime(2026, 12, 14, 9, 0, 0) },
            End = new CalendarItemTime { DateTime = new DateTime(2026, 12, 14, 11, 0, 0) }
        };
        var start = Local("2026-12-14T09:00");
        var end = Local("2026-12-14T11:00");

        var whole = CalendarItemService.GetTimes(item, Mailbox, start.AddHours(-1), end.AddHours(1));
        Assert.Equal((start, end), (whole.StartTime, whole.EndTime));
        var clipped = CalendarItemService.GetTimes(item, Mailbox, start.AddHours(1), end.AddHours(-0.5));
        Assert.Equal((start.AddHours(1), end.AddHours(-0.5)), (clipped.StartTime, clipped.EndTime));
        Assert.Null(CalendarItemService.GetTimes(item, Mailbox, end, end.AddHours(1)));
        Assert.Null(CalendarItemService.GetTimes(item, Mailbox, start.AddHours(-1), start));
    }

    [Fact]
    public void CredentialsAreReadBackFromATimeline()
    {
        var (_, timeline) = TokenTimeline("t0k3n");
        timeline.ValidUntilUtc = "2030-01-02T03:04:05Z";
        timeline.SerializedTokenCache = [1, 255, 256];
        var credentials = new Office365Credentials();

        credentials.SetGlobalCredentialsFromTimelineOptions(timeline);

        Assert.Equal(new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.Zero), credentials.ValidUntilUtc);
        Assert.Equal("t0k3n", credentials.AccessToken);
        // Values are cut to their low byte, so 256 becomes 0.
        Assert.Equal(new byte[] { 1, 255, 0 }, credentials.SerializedTokenCache);
        // A time that does not parse gives DateTimeOffset.MinValue instead of an error.
        timeline.ValidUntilUtc = "not a time";
        credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
        Assert.Equal(DateTimeOffset.MinValue, credentials.ValidUntilUtc);
    }
}
