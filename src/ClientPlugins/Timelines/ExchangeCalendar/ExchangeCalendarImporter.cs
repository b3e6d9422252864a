/*
 * Turns calendar events in a time range into timeline activities, using one of two fetch paths
 * depending on what the timeline stores. GetEvents uses the legacy Exchange service when the
 * timeline's properties hold a user name and an encrypted password. Otherwise it uses the Office
 * 365 service if an access token is set, and if neither is present it throws. Both paths fetch one
 * extra day on each side of the range, then filter the items back to the range, give each a group
 * and build its name and descriptions. All-day items become inactive activities that span the
 * whole range, while timed items keep their own times within it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Exchange365WS;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.TimeProviders;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class ExchangeCalendarImporter
{
    public static Activity[] GetEvents(ExchangeCalendarTimeline timeline, Func<Group> getNewGroup,
        Func<Activity> getNewActivity, DateTime from, DateTime to, Office365CalendarService office365CalendarService,
        Func<string, string> decryptPassword, TimeSpan dayStartShift)
    {
        // Stored credentials are checked before the token, so a timeline that has both always
        // takes the legacy path.
        if (timeline.Properties.TryGetValue("ExchangeUserName", out var exchangeUserObj)
            && timeline.Properties.TryGetValue("EncryptedPassword", out var encryptedPasswordObj))
        {
            // The fetch window is widened by a day each way, so for a 00:00 to 24:00 range the day
            // before and the day after are fetched too; items overlapping the range edges are
            // caught, and the results are cut back to the range later.
            var exchangeCalendarItems = LegacyApi.ExchangeCalendarService.GetCalendarItems((string)exchangeUserObj,
                decryptPassword((string)encryptedPasswordObj), from.AddDays(-1), to.AddDays(1));

            return GenerateActivitiesLegacy(getNewActivity, getNewGroup, exchangeCalendarItems.ToArray(), from, to,
                dayStartShift);
        }

        if (timeline.AccessToken != null)
        {
            // Both async calls are waited on through Result, so GetEvents blocks the calling
            // thread until the service answers.
            var events = office365CalendarService.GetSelectedCalendarsWithItems(from.AddDays(-1),
                to.AddDays(1), timeline).ToArrayAsync().Result;

            var timezone = office365CalendarService.GetTimezoneSetting(timeline).Result;

            // allCalendars is true when the timeline has no selected calendars, which gives every
            // calendar the shared Exchange group setup instead of its own name and color.
            return GenerateActivities(getNewActivity, getNewGroup, events, from, to, dayStartShift, timezone,
                timeline.SelectedCalendars.IsNullOrEmpty());
        }

        throw new Exception("No authentication supplied.");
    }

    /// <summary>
    /// Walks each calendar and its items in the order the service returned them and produces at
    /// most one activity per item.
    /// </summary>
    private static Activity[] GenerateActivities(Func<Activity> getNewActivity, Func<Group> getNewGroup,
        CalendarWithItems[] exchangeCalendarItemsPerCalendar, DateTime from, DateTime to,
        TimeSpan dayStartShift, Office365TimeZone ownerTimezone, bool allCalendars)
    {
        var activities = new List<Activity>();
        // Maps the mailbox time zone id to a system zone for GetTimes; an id the system does not
        // know makes FindSystemTimeZoneById throw, which fails the whole import.
        var timezoneInfo = TimeZoneInfo.FindSystemTimeZoneById(ownerTimezone.TimeZone);

        for (var j = 0; j < exchangeCalendarItemsPerCalendar.Length; j++)
        {
            var calendarWithItems = exchangeCalendarItemsPerCalendar[j];
            // A new group object is created per calendar even when allCalendars is set; in that
            // case each of them gets the same Exchange name, color and SourceId.
            var group = allCalendars ? getNewGroup().SetupForAllCalendars() : getNewGroup().SetupForCalendar(calendarWithItems.CalendarData.Name, calendarWithItems.CalendarData.Color);

            var calendarItems = calendarWithItems.Items;
            for (var i = 0; i < calendarItems.Length; i++)
            {
                var exchangeCalendarItem = calendarItems[i];
                // An all-day item is kept only when its start equals the shifted start of the
                // range, so an all-day item from the extra fetched day before or after is dropped.
                if (exchangeCalendarItem.IsAllDay &&
                    from.GetShiftedTime(dayStartShift) != exchangeCalendarItem.Start.DateTime)
                    continue;

                var startEndTime = CalendarItemService.GetTimes(exchangeCalendarItem, timezoneInfo,
                    from.GetShiftedTime(dayStartShift),
                    to.GetShiftedTime(dayStartShift));

                // A null from GetTimes drops a timed item; all-day items pass even when it is
                // null, because their times come from the range below.
                if (!exchangeCalendarItem.IsAllDay && startEndTime == null)
                    continue;

                var activity = getNewActivity();
                activity.SourceId = exchangeCalendarItem.Id;
                // Example: subject "Standup", location "Room 2" and categories Blue and Work give
                // "Standup, location: 'Room 2', category: Blue, Work"; an empty location or no
                // categories leave their part out.
                activity.DisplayName = exchangeCalendarItem.Subject +
                                       (!string.IsNullOrEmpty(exchangeCalendarItem.Location?.DisplayName)
                                           ? $", location: '{exchangeCalendarItem.Location.DisplayName}'"
                                           : "") +
                                       (exchangeCalendarItem.Categories != null &&
                                        exchangeCalendarItem.Categories.Count > 0
                                           ? $", category: {string.Join(", ", exchangeCalendarItem.Categories)}"
                                           : "");

                var detailsDescription = exchangeCalendarItem.Subject;

                activity.Group = group;
                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(detailsDescription);
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(detailsDescription);

                // All-day items take the full unshifted range and are marked not active.
                if (exchangeCalendarItem.IsAllDay)
                {
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    activity.StartTime = startEndTime.StartTime;
                    activity.EndTime = startEndTime.EndTime;
                }

                activities.Add(activity);
            }
        }

        return activities.ToArray();
    }

    /// <summary>
    /// Group setup used when no calendars are selected, with the fixed Exchange key and the default
    /// calendar color.
    /// </summary>
    private static Group SetupForAllCalendars(this Group group)
    {
        group.DisplayName = "Exchange";
        group.Color = Office365DefaultCalendarColor.Get();
        group.SourceId = "Exchange";
        group.DisplayKey = group.DisplayName;
        return group;
    }

    private static Group SetupForCalendar(this Group group, string name, string color)
    {
        group.DisplayName = name;
        group.DisplayKey = group.DisplayName;
        // A calendar color from the service is converted with ColorHelper.ToRgb; a null color
        // falls back to the default calendar color.
        group.Color = color is not null
            ? ColorHelper.ToRgb(color)
            : Office365DefaultCalendarColor.Get();
        // The calendar name doubles as the SourceId, so two calendars with the same name share one
        // source id.
        group.SourceId = name;
        return group;
    }

    private static Activity[] GenerateActivitiesLegacy(Func<Activity> getNewActivity, Func<Group> getNewGroup,
        CalendarItemType[] exchangeCalendarItems, DateTime from, DateTime to, TimeSpan dayStartShift)
    {
        var activities = new List<Activity>();
        // The legacy path puts all items into a single group, set up with the same values as
        // SetupForAllCalendars.
        var group = getNewGroup();
        group.Color = Office365DefaultCalendarColor.Get();
        group.SourceId = "Exchange";
        group.DisplayKey = group.DisplayName = "Exchange";

        for (var i = 0; i < exchangeCalendarItems.Length; i++)
        {
            var exchangeCalendarItem = exchangeCalendarItems[i];
            // Same all-day rule as the token path: an all-day item is kept only if its start, read
            // through ToClockLocalTime, equals the shifted start of the range.
            if (exchangeCalendarItem.IsAllDayEvent &&
                from.GetShiftedTime(dayStartShift) != exchangeCalendarItem.Start.ToClockLocalTime())
                continue;

            // The fetch window is wider than [from, to]; timed items outside it are skipped, as on
            // the token path.
            if (!exchangeCalendarItem.IsAllDayEvent &&
                (exchangeCalendarItem.Start.ToClockLocalTime() >= to || exchangeCalendarItem.End.ToClockLocalTime() <= from))
                continue;

            var activity = getNewActivity();
            activity.SourceId = exchangeCalendarItem.ItemId.Id;
            activity.DisplayName = exchangeCalendarItem.Subject +
                                   (!string.IsNullOrEmpty(exchangeCalendarItem.Location)
                                       ? $", location: '{exchangeCalendarItem.Location}'"
                                       : "") +
                                   (exchangeCalendarItem.Categories != null && exchangeCalendarItem.Categories.Length > 0
                                       ? $", category: {string.Join(", ", exchangeCalendarItem.Categories)}"
                                       : "");

            var detailsDescription = exchangeCalendarItem.Subject;

            activity.Group = group;
            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(detailsDescription);
            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(detailsDescription);

            if (exchangeCalendarItem.IsAllDayEvent)
            {
                activity.StartTime = from;
                activity.EndTime = to;
                activity.IsActive = false;
            }
            else
            {
                // Clamps the event to [from, to].
                activity.StartTime = from > exchangeCalendarItem.Start.ToClockLocalTime()
                    ? from
                    : exchangeCalendarItem.Start.ToClockLocalTime();

                // Example for a 00:00 to 24:00 range: an item from 23:00 the day before to 01:00
                // becomes 00:00 to 01:00, and one from 22:00 to 02:00 the next day becomes 22:00
                // to 24:00.
                activity.EndTime = to < exchangeCalendarItem.End.ToClockLocalTime()
                    ? to
                    : exchangeCalendarItem.End.ToClockLocalTime();
            }

            activities.Add(activity);
        }

        return activities.ToArray();
    }
}
