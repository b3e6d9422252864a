/*
 * Turns the events of a timeline's Google calendars into activities for a time range. It fetches
 * the events for the timeline key and calendar ids by blocking on the service task. Each returned
 * calendar gets a new group carrying its id, title and colour, and each kept event becomes an
 * activity in that group. Timed events are clipped to the range, while all-day events are kept
 * only when they span it. The activities of all calendars are flattened into one array.
 */
using System;
using Finkit.ManicTime.Plugins.Activities;
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;
using ManicTime.GoogleCalendar;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
{
    public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity, string[] calendarIds, DateTime from, DateTime to)
    {
        // .Result blocks the calling thread until the fetch completes, and a failed fetch surfaces
        // as an AggregateException.
        return googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result.SelectMany(calendar =>
        {
            var group = createGroup();
            group.SourceId = calendar.Id;

            // The day-start shift is read from a fresh settings snapshot for each calendar and is
            // used only by the all-day filter.
            var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();

            group.DisplayName = calendar.Title;
            group.Color = calendar.Color;
            group.DisplayKey = group.DisplayName;

            return calendar.CalendarEvents.Where(a =>
            {
                if (!a.IsAllDay)
                    return true;

                // All-day events are shown only when they cover the day view's time range.
                // An all-day event that starts after the shifted start of the view's first day is
                // dropped.
                if (DateTimeHelper.FromUnshiftedDateTime(a.StartTime.DateTime) >
                    from.AsStartDate(dayStartShift))
                {
                    return false;
                }

                return DateTimeHelper.FromUnshiftedDateTime(a.EndTime.DateTime) >= to.AsStartDate(dayStartShift);
            }).Select(a =>
            {
                var createdActivity = createActivity();
                createdActivity.SourceId = $"{group.GroupId}-{a.Id}";
                // Summary "Standup" with location "Room 2" gives "Standup (Room 2)". A null or
                // empty location leaves only the summary.
                createdActivity.DisplayName = a.Summary + (string.IsNullOrEmpty(a.Location) ? "" : $" ({a.Location})");
                if (!a.IsAllDay)
                {
                    // Clipping keeps the activity inside the range. An event from 08:00 to 10:00
                    // in a 09:00 to 17:00 range becomes 09:00 to 10:00.
                    createdActivity.StartTime = from > a.StartTime.DateTime ? from : a.StartTime.DateTime;
                    createdActivity.EndTime = to < a.EndTime.DateTime ? to : a.EndTime.DateTime;
                }
                else
                {
                    // An all-day event that passed the filter fills the whole requested range and
                    // is marked inactive.
                    createdActivity.StartTime = from;
                    createdActivity.EndTime = to;
                    createdActivity.IsActive = false;
                }

                createdActivity.Group = group;

                // Both descriptions are built from the display name together with the event's own
                // description.
                createdActivity.TooltipDescription =
                    createdActivity.DisplayName.GetPluginTooltipDescription(a.Description);
                createdActivity.DetailsDescription =
                    createdActivity.DisplayName.GetPluginDetailsDescription(a.Description);

                return createdActivity;
            });
        }).ToArray();
    }
}
