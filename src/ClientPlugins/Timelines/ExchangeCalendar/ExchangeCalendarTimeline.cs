/*
 * Exposes a calendar timeline's settings and sign-in state as typed properties kept in the base
 * Timeline's Properties dictionary, so they are saved with the timeline. Each getter reads its key
 * through GetPropertyValueOrDefault, and each setter overwrites that same key.
 */
using System;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarTimeline : Timeline
    {
        /// <summary>
        /// The colour is stored as a plain int under its own prefixed key.
        /// </summary>
        public int Color
        {
            get { return GetPropertyValueOrDefault<int>("ExchangeCalendar_Color"); }
            set { Properties["ExchangeCalendar_Color"] = value; }
        }

        public string AccessToken
        {
            get { return GetPropertyValueOrDefault<string>("Office365Calendar_AccessToken"); }
            set { Properties["Office365Calendar_AccessToken"] = value; }
        }

        /// <summary>
        /// This key and the next three are built with nameof. Renaming any of those four properties
        /// changes its stored key, so values saved under the old name would no longer be read.
        /// </summary>
        public int[] SerializedTokenCache
        {
            get { return GetPropertyValueOrDefault<int[]>(nameof(SerializedTokenCache)); }
            set { Properties[nameof(SerializedTokenCache)] =value; }
        }

        public string ValidUntilUtc
        {
            get { return GetPropertyValueOrDefault<string>(nameof(ValidUntilUtc)); }
            set { Properties[nameof(ValidUntilUtc)] = value; }
        }

        public string SerializedTokenCacheFormat
        {
            get { return GetPropertyValueOrDefault<string>(nameof(SerializedTokenCacheFormat)); }
            set { Properties[nameof(SerializedTokenCacheFormat)] = value; }
        }

        /// <summary>
        /// The property name and its key differ: ExchangeCalendarId is stored under
        /// Office365Calendar_CalendarId.
        /// </summary>
        public string ExchangeCalendarId
        {
            get { return GetPropertyValueOrDefault<string>("Office365Calendar_CalendarId"); }
            set { Properties["Office365Calendar_CalendarId"] = value; }
        }
        /// <summary>
        /// The chosen calendars are held as one array under a single key and replaced as a whole on
        /// each set.
        /// </summary>
        public string[] SelectedCalendars
        {
            get { return GetPropertyValueOrDefault<string[]>("Office365Calendar_SelectedCalendars"); }
            set { Properties["Office365Calendar_SelectedCalendars"] = value; }
        }

        /// <summary>
        /// Only forwards its arguments to Timeline; all per-timeline state lives in Properties.
        /// </summary>
        public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName) { }
    }
}
