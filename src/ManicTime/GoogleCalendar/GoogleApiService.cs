using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace ManicTime.GoogleCalendar;

/// <summary>
/// One asked calendar with its events in the asked range.
/// </summary>
public class CalendarEventGroup
{
    public string Id { get; set; }
    public string Title { get; set; }
    public int Color { get; set; }
    public CalendarEvent[] CalendarEvents { get; set; }
}

public class CalendarEvent
{
    public string Id { get; set; }
    public string Summary { get; set; }
    public string Location { get; set; }
    public string Description { get; set; }
    public bool IsAllDay { get; set; }

    /// <summary>
    /// In local time; an all-day event starts and ends at local midnight of its dates.
    /// </summary>
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset EndTime { get; set; }
}

public static class GoogleApiService
{
    /// <summary>
    /// Reads each asked calendar's entry and its events between from and to, recurring events
    /// expanded into their instances.
    /// </summary>
    public static async Task<CalendarEventGroup[]> GetCalendarEventsAsync(CalendarService service, DateTime from, DateTime to,
        string[] calendarIds, IDictionary<string, ColorDefinition> colors)
    {
        var groups = new List<CalendarEventGroup>();
        // A null id list gives an empty result.
        foreach (var calendarId in calendarIds ?? Array.Empty<string>())
        {
            var entry = await service.CalendarList.Get(calendarId).ExecuteAsync().ConfigureAwait(false);
            var events = new List<CalendarEvent>();
            string pageToken = null;
            do
            {
                var request = service.Events.List(calendarId);
                // Expands recurring events into single instances instead of returning their
                // masters.
                request.SingleEvents = true;
                // from and to are taken as local wall time whatever their Kind; a Utc-kind 10:00
                // is sent as 10:00 local.
                request.TimeMinDateTimeOffset = new DateTimeOffset(DateTime.SpecifyKind(from, DateTimeKind.Local));
                request.TimeMaxDateTimeOffset = new DateTimeOffset(DateTime.SpecifyKind(to, DateTimeKind.Local));
                // A null token asks for the first page; the loop ends when a page carries no
                // NextPageToken.
                request.PageToken = pageToken;
                var page = await request.ExecuteAsync().ConfigureAwait(false);
                // Items is null on an empty page.
                events.AddRange((page.Items ?? new List<Event>()).Select(ToCalendarEvent));
                pageToken = page.NextPageToken;
            } while (pageToken != null);

            // The calendar's own colour comes first, then the palette entry for its ColorId, and
            // otherwise 0x2276D4.
            var background = entry.BackgroundColor
                             ?? (entry.ColorId != null && colors != null && colors.TryGetValue(entry.ColorId, out var color) ? color.Background : null);
            groups.Add(new CalendarEventGroup
            {
                Id = entry.Id,
                Title = entry.Summary,
                Color = background != null ? ColorHelper.ToArgb(background) : ColorHelper.RgbValuesToColor(0x22, 0x76, 0xd4),
                CalendarEvents = events.ToArray()
            });
        }
        return groups.ToArray();
    }

    public static async Task<CalendarList> GetCalendarListAsync(CalendarService service)
    {
        var calendarList = new CalendarList { Items = new List<CalendarListEntry>() };
        string pageToken = null;
        do
        {
            var request = service.CalendarList.List();
            request.PageToken = pageToken;
            var page = await request.ExecuteAsync().ConfigureAwait(false);
            foreach (var item in page.Items ?? new List<CalendarListEntry>())
                calendarList.Items.Add(item);
            pageToken = page.NextPageToken;
        } while (pageToken != null);
        return calendarList;
    }

    public static async Task<IDictionary<string, ColorDefinition>> GetColorsAsync(CalendarService service)
    {
        var colors = await service.Colors.Get().ExecuteAsync().ConfigureAwait(false);
        // A response without calendar colours gives an empty map.
        return colors.Calendar ?? new Dictionary<string, ColorDefinition>();
    }

    /// <summary>
    /// An event counts as all-day when its start carries a date and no time.
    /// </summary>
    private static CalendarEvent ToCalendarEvent(Event item) => new CalendarEvent
    {
        Id = item.Id,
        Summary = item.Summary,
        Location = item.Location,
        Description = item.Description,
        IsAllDay = item.Start?.Date != null,
        StartTime = ToLocalTime(item.Start),
        EndTime = ToLocalTime(item.End)
    };

    /// <summary>
    /// A date-only value becomes local midnight; a timed value keeps its written offset and is
    /// shifted to local time, so 10:00+02:00 is 08:00 UTC shown in the local zone.
    /// </summary>
    private static DateTimeOffset ToLocalTime(EventDateTime time) => time.Date != null
        ? new DateTimeOffset(DateTime.ParseExact(time.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal))
        : DateTimeOffset.Parse(time.DateTimeRaw, CultureInfo.InvariantCulture).ToLocalTime();
}
