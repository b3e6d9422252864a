// Stand-in for the Google Calendar v3 client library's data classes (Google.Apis.Calendar.v3.Data),
// with only the fields the plug-in reads.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3.Data
{
    public class CalendarList
    {
        [JsonProperty("items")] public virtual IList<CalendarListEntry> Items { get; set; }
        [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
    }

    public class CalendarListEntry
    {
        [JsonProperty("id")] public virtual string Id { get; set; }
        [JsonProperty("summary")] public virtual string Summary { get; set; }
        [JsonProperty("description")] public virtual string Description { get; set; }
        [JsonProperty("backgroundColor")] public virtual string BackgroundColor { get; set; }
        [JsonProperty("colorId")] public virtual string ColorId { get; set; }
    }

    public class Events
    {
        [JsonProperty("items")] public virtual IList<Event> Items { get; set; }
        [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
    }

    public class Event
    {
        [JsonProperty("id")] public virtual string Id { get; set; }
        [JsonProperty("summary")] public virtual string Summary { get; set; }
        [JsonProperty("location")] public virtual string Location { get; set; }
        [JsonProperty("description")] public virtual string Description { get; set; }
        [JsonProperty("start")] public virtual EventDateTime Start { get; set; }
        [JsonProperty("end")] public virtual EventDateTime End { get; set; }
    }

    /// <summary>
    /// Date is set for all-day events ("yyyy-MM-dd"), DateTimeRaw (RFC 3339) for timed ones.
    /// </summary>
    public class EventDateTime
    {
        [JsonProperty("date")] public virtual string Date { get; set; }
        [JsonProperty("dateTime")] public virtual string DateTimeRaw { get; set; }
    }

    public class Colors
    {
        [JsonProperty("calendar")] public virtual IDictionary<string, ColorDefinition> Calendar { get; set; }
    }

    public class ColorDefinition
    {
        [JsonProperty("background")] public virtual string Background { get; set; }
    }
}
