using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    /// <summary>
    /// Microsoft Graph v1.0 calendar calls with a bearer token. The base address comes from
    /// OFFICE365_GRAPH_URL.
    /// </summary>
    public class DataAccessApi
    {
        /// <summary>
        /// The trailing "/" is needed: "me/calendars" resolves against ".../v1.0/" to
        /// ".../v1.0/me/calendars", but against ".../v1.0" it would replace "v1.0". A value in
        /// OFFICE365_GRAPH_URL needs the same ending.
        /// </summary>
        private readonly HttpClient httpClient = new HttpClient
        {
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("OFFICE365_GRAPH_URL") ?? "https://graph.microsoft.com/v1.0/")
        };

        public async Task<Office365CalendarData[]> GetCalendars(string accessToken)
        {
            var page = await GetAsync<GraphPage<Office365CalendarData>>(accessToken, "me/calendars").ConfigureAwait(false);
            return page.Value;
        }

        /// <summary>
        /// The calendar's items that overlap [from, to], with their times in the mailbox's time
        /// zone, page by page as Graph hands them out.
        /// </summary>
        public async IAsyncEnumerable<CalendarItem> GetCalendarItemsForCalendar(string accessToken, string calendarId, DateTime from, DateTime to)
        {
            // The mailbox time zone is read once for all pages.
            var timeZone = await GetCalendarTimeZoneSetting(accessToken).ConfigureAwait(false);
            // Bounds are sent in UTC with a Z; the calendar id is escaped because it may contain
            // "/" or "=".
            var address = $"me/calendars/{Uri.EscapeDataString(calendarId)}/calendarView" +
                          $"?startDateTime={Uri.EscapeDataString(from.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture))}" +
                          $"&endDateTime={Uri.EscapeDataString(to.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture))}";
            while (address != null)
            {
                // Prefer asks Graph to write start and end in the mailbox zone, which GetTimes
                // relies on.
                var page = await GetAsync<GraphPage<CalendarItem>>(accessToken, address, $"outlook.timezone=\"{timeZone.TimeZone}\"").ConfigureAwait(false);
                foreach (var item in page.Value)
                    yield return item;
                // nextLink is an absolute URL, which overrides BaseAddress; the loop ends when a
                // page has none.
                address = page.NextLink;
            }
        }

        public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken) =>
            GetAsync<Office365TimeZone>(accessToken, "me/mailboxSettings/timeZone");

        private async Task<T> GetAsync<T>(string accessToken, string address, string prefer = null)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, address);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            if (prefer != null)
                request.Headers.Add("Prefer", prefer);
            using var response = await httpClient.SendAsync(request).ConfigureAwait(false);
            // A failed status throws with the code and the response body, so a bad token surfaces
            // as an exception.
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"Graph answered {(int)response.StatusCode} ({response.StatusCode}) for {address}: {await response.Content.ReadAsStringAsync().ConfigureAwait(false)}", null, response.StatusCode);
            return await response.Content.ReadFromJsonAsync<T>().ConfigureAwait(false);
        }

        private class GraphPage<T>
        {
            [JsonPropertyName("value")] public T[] Value { get; set; }
            [JsonPropertyName("@odata.nextLink")] public string NextLink { get; set; }
        }
    }

    public static class CalendarItemService
    {
        /// <summary>
        /// The item's start and end, read in the owner's time zone and turned to local time; null
        /// when the item does not overlap [from, to], else clipped to it.
        /// </summary>
        public static CalendarItemTimes GetTimes(CalendarItem item, TimeZoneInfo ownerTimeZone, DateTime from, DateTime to)
        {
            // Kind must be Unspecified, because ConvertTime throws when a Local or Utc kind
            // disagrees with the source zone.
            var start = TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(item.Start.DateTime, DateTimeKind.Unspecified), ownerTimeZone, TimeZoneInfo.Local);
            var end = TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(item.End.DateTime, DateTimeKind.Unspecified), ownerTimeZone, TimeZoneInfo.Local);
            // Items that only touch the range are left out: one ending exactly at from gives null.
            if (start >= to || end <= from)
                return null;
            // Clipped to the range: 09:00–11:00 asked for 10:00–12:00 gives 10:00–11:00.
            return new CalendarItemTimes
            {
                StartTime = start < from ? from : start,
                EndTime = end > to ? to : end
            };
        }
    }

    public static class Office365DefaultCalendarColor
    {
        /// <summary>
        /// The same 0x2276D4 default the Google calendars use.
        /// </summary>
        public static int Get() => ColorHelper.RgbValuesToColor(0x22, 0x76, 0xd4);
    }
}
