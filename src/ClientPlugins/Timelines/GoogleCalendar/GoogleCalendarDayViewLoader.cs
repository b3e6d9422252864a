/*
 * Loads Google Calendar events into the day view on a background work item and reports each
 * requested timeline to the callback on its own. For each timeline it asks the importer for the
 * activities in the requested range and wraps them in a result with no folders. A failure for one
 * timeline is reported as a null result with its exception, and the loop moves on to the next
 * timeline. A failure outside that per-timeline handling reports every timeline as null with the
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Google.Apis.Calendar.v3;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarDayViewLoader(
    ITimelineEntityFactory timelineEntityFactory,
    GoogleCalendarImporter googleCalendarImporter)
    : IDayViewLoader
{
    public void BeginLoad(
        Dictionary<Timeline, object?> timelinesWithTimestamps,
        DateTime fromLocalTime,
        DateTime toLocalTime,
        Action<Dictionary<Timeline, DayViewLoadResult?>?, Exception?> onLoadComplete)
    {
        // BeginLoad returns at once, so onLoadComplete is invoked from the worker thread rather
        // than from the caller's thread.
        ThreadHelper.QueueUserWorkItem(() =>
        {
            try
            {
                foreach (var key in timelinesWithTimestamps.Keys)
                {
                    // The per-timeline catch lets the remaining timelines still load and report
                    // after one of them fails.
                    try
                    {
                        onLoadComplete(
                            new[] { key }
                                .ToDictionary(
                                    a => a,
                                    _ =>
                                    {
                                        // A key that is not a GoogleCalendarTimeline throws here,
                                        // and the catch below reports it as null with that
                                        // exception.
                                        var googleCalendarTimeline = (GoogleCalendarTimeline)key;
                                        // The dictionary values are never read, so every call
                                        // loads the full range from the calendar service.
                                        return new DayViewLoadResult(
                                            googleCalendarImporter.GetEvents(googleCalendarTimeline.TimelineKey,
                                                () => timelineEntityFactory.Create<Group>(key),
                                                () => timelineEntityFactory.Create<Activity>(key),
                                                googleCalendarTimeline.CalendarsToShow,
                                                fromLocalTime,
                                                toLocalTime),
                                            Array.Empty<Folder>(),
                                            null);
                                    }),
                            null);
                    }
                    catch (Exception e)
                    {
                        onLoadComplete(
                            new[] { key }
                                .ToDictionary(a => a, _ => (DayViewLoadResult?)null), e);
                    }
                }
            }
            catch (Exception e)
            {
                // Every key is reported as null here, including keys already passed to
                // onLoadComplete.
                onLoadComplete(
                    timelinesWithTimestamps.Keys
                        .ToDictionary(a => a, _ => (DayViewLoadResult?)null), e);
            }
        });
    }
}
