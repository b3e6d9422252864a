using CalendarServer;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace ClientPlugins.Tests;

/// <summary>
/// The calendar server stand-in, in-process over HTTP, serving calendar-data.json; the Graph and
/// Google addresses point at it.
/// </summary>
public sealed class CalendarServerFixture : IAsyncLifetime
{
    public static readonly TimeZoneInfo Mailbox = TimeZoneInfo.FindSystemTimeZoneById("W. Europe Standard Time");
    private WebApplication server;

    public async Task InitializeAsync()
    {
        server = CalendarServerApp.Build(Path.Combine(AppContext.BaseDirectory, "calendar-data.json"), "http://127.0.0.1:0");
        await server.StartAsync();
        var address = server.Urls.First();
        Environment.SetEnvironmentVariable("OFFICE365_GRAPH_URL", address + "/v1.0/");
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_URL", address + "/calendar/v3/");
    }

    public async Task DisposeAsync() => await server.DisposeAsync();

    /// <summary>
    /// A time of the data file (mailbox zone) in local time.
    /// </summary>
    public static DateTime Local(string mailboxTime) =>
        TimeZoneInfo.ConvertTime(DateTime.Parse(mailboxTime), Mailbox, TimeZoneInfo.Local);

    /// <summary>
    /// Runs the registered day view loader for one timeline and waits for its callback.
    /// </summary>
    public static (Activity[] activities, Exception error) LoadDay(HostContainer host, Timeline timeline, DateTime from, DateTime to)
    {
        var result = new TaskCompletionSource<(Activity[], Exception)>();
        host.Registry.DayViewLoaders[timeline.TimelineType.Name].BeginLoad(new Dictionary<Timeline, object> { [timeline] = null }, from, to,
            (results, error) => result.TrySetResult((results?[timeline]?.Activities.ToArray(), error)));
        Assert.True(result.Task.Wait(TimeSpan.FromSeconds(30)));
        return result.Task.Result;
    }

    public static string Describe(Activity a) =>
        $"{a.StartTime:dd HH:mm}-{a.EndTime:dd HH:mm} {a.DisplayName} [{a.Group.DisplayName} {a.Group.Color:X8}]{(a.IsActive ? "" : " inactive")}";
}

[CollectionDefinition("calendar server")]
public class CalendarServerCollection : ICollectionFixture<CalendarServerFixture>
{
}
