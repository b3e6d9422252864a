// Stand-in for the three calendar services: the data file they serve (see the README), read anew
// for every request. Times in the file are in the mailbox time zone.
using System.Text.Json;

namespace CalendarServer;

public class CalendarData
{
    public string AccessToken { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
    public string TimeZone { get; set; }
    public List<Calendar> Calendars { get; set; } = new();

    public TimeZoneInfo Zone => TimeZoneInfo.FindSystemTimeZoneById(TimeZone);

    public static CalendarData Load(string path) =>
        JsonSerializer.Deserialize<CalendarData>(File.ReadAllText(path), JsonSerializerOptions.Web);

    /// <summary>
    /// A calendar's events that overlap [from, to); all-day events are read as days of the mailbox.
    /// </summary>
    public IEnumerable<Event> EventsOverlapping(Calendar calendar, DateTimeOffset from, DateTimeOffset to) =>
        calendar.Events.Where(e => ToUtc(e.Start) < to && ToUtc(e.End) > from);

    public DateTimeOffset ToUtc(DateTime mailboxTime) =>
        new(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(mailboxTime, DateTimeKind.Unspecified), Zone));

    public DateTimeOffset InMailboxZone(DateTime mailboxTime) =>
        new(DateTime.SpecifyKind(mailboxTime, DateTimeKind.Unspecified), Zone.GetUtcOffset(ToUtc(mailboxTime)));
}

public class Calendar
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Color { get; set; }
    public bool IsDefault { get; set; }
    public List<Event> Events { get; set; } = new();
}

public class Event
{
    public string Id { get; set; }
    public string Subject { get; set; }
    public string Location { get; set; }
    public List<string> Categories { get; set; } = new();
    public string Description { get; set; }
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public bool IsAllDay { get; set; }
}
