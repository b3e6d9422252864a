using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ManicTime.Office365Calendar.Models
{
    public class Office365CalendarData
    {
        [JsonPropertyName("id")] public string Id { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; }

        /// <summary>
        /// "#RRGGBB", or empty when the calendar has no colour of its own.
        /// </summary>
        [JsonPropertyName("hexColor")] public string Color { get; set; }
        [JsonPropertyName("isDefaultCalendar")] public bool IsDefault { get; set; }
    }

    public class CalendarItem
    {
        [JsonPropertyName("id")] public string Id { get; set; }
        [JsonPropertyName("subject")] public string Subject { get; set; }
        [JsonPropertyName("location")] public CalendarItemLocation Location { get; set; }
        [JsonPropertyName("categories")] public List<string> Categories { get; set; }
        [JsonPropertyName("isAllDay")] public bool IsAllDay { get; set; }

        /// <summary>
        /// In the time zone the items were asked for: the mailbox's.
        /// </summary>
        [JsonPropertyName("start")] public CalendarItemTime Start { get; set; }
        [JsonPropertyName("end")] public CalendarItemTime End { get; set; }
    }

    public class CalendarItemLocation
    {
        [JsonPropertyName("displayName")] public string DisplayName { get; set; }
    }

    public class CalendarItemTime
    {
        /// <summary>
        /// Graph writes this without an offset, so it reads as Kind Unspecified; the zone comes
        /// from the mailbox setting.
        /// </summary>
        [JsonPropertyName("dateTime")] public DateTime DateTime { get; set; }
    }

    public class CalendarWithItems
    {
        public CalendarWithItems(Office365CalendarData calendarData, CalendarItem[] items)
        {
            CalendarData = calendarData;
            Items = items;
        }

        public Office365CalendarData CalendarData { get; }
        public CalendarItem[] Items { get; }
    }

    public class Office365TimeZone
    {
        /// <summary>
        /// A zone name that is sent back to Graph in the Prefer header.
        /// </summary>
        [JsonPropertyName("value")] public string TimeZone { get; set; }
    }

    public class CalendarItemTimes
    {
        /// <summary>
        /// Local times, already clipped to the asked range by GetTimes.
        /// </summary>
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
    }
}
