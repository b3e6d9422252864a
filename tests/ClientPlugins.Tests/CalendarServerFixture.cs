using CalendarServer;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Microsoft.AspNetCore.Builder;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace ClientPlugins.Tests;

/// <summary>
/// The calendar server stand-in, in-process over HTTP and HTTPS, serving calendar-data.json; the Graph,
/// Google and EWS addresses point at it. For the run, the current user's root store trusts its certificate.
/// </summary>
public sealed class CalendarServerFixture : IAsyncLifetime
{
    public static readonly TimeZoneInfo Mailbox = TimeZoneInfo.FindSystemTimeZoneById("W. Europe Standard Time");
    private static readonly X509Certificate2 Certificate =
        X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "localhost.crt")));
    private WebApplication server;

    public async Task InitializeAsync()
    {
        ChangeTrust(store => store.Add(Certificate));
        server = CalendarServerApp.Build(Path.Combine(AppContext.BaseDirectory, "calendar-data.json"), "http://127.0.0.1:0", "https://127.0.0.1:0");
        await server.StartAsync();
        var address = server.Urls.First(u => u.StartsWith("http:"));
        Environment.SetEnvironmentVariable("OFFICE365_GRAPH_URL", address + "/v1.0/");
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_URL", address + "/calendar/v3/");
        Environment.SetEnvironmentVariable("EXCHANGE_EWS_URL", server.Urls.First(u => u.StartsWith("https:")) + "/EWS/Exchange.asmx");
    }

    public async Task DisposeAsync()
    {
        await server.DisposeAsync();
        ChangeTrust(store => store.Remove(Certificate));
    }

    private static void ChangeTrust(Action<X509Store> change)
    {
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        change(store);
    }

    /// <summary>
    /// A time of the data file (mailbox zone) in local time.
    /// </summary>
    public static DateTime Local(string mailboxTime) =>
        TimeZoneInfo.ConvertTime(DateTime.Parse(mailboxTime), Mailbox, TimeZoneInfo.Local);

    /// <summary>
    /// Whether a timed event of the data file (mailbox times) falls in a local range.
    /// </summary>
    public static bool Overlaps(string start, string end, DateTime from, DateTime to) => Local(start) < to && Local(end) > from;

    /// <summary>
    /// A timed event of the data file as Describe shows it in a local range: clipped to the range, or
    /// null when it falls outside.
    /// </summary>
    public static string Shown(string start, string end, DateTime from, DateTime to, string text) =>
        Overlaps(start, end, from, to)
            ? $"{(Local(start) > from ? Local(start) : from):dd HH:mm}-{(Local(end) < to ? Local(end) : to):dd HH:mm} {text}"
            : null;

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
