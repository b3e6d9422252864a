// Stand-in for the Google Calendar v3 client library (Google.Apis.Calendar.v3), which no registry
// serves: the calendar-list, events and colours resources, built on the served Google.Apis request
// classes (so HTTP, JSON and the credential's bearer token go through the served package).
// Its base address comes from GOOGLE_CALENDAR_URL.
using System;
using System.Collections.Generic;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService : BaseClientService
    {
        public CalendarService(Initializer initializer) : base(initializer)
        {
            CalendarList = new CalendarListResource(this);
            Events = new EventsResource(this);
            Colors = new ColorsResource(this);
        }

        public static class Scope
        {
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }

        public CalendarListResource CalendarList { get; }
        public EventsResource Events { get; }
        public ColorsResource Colors { get; }

        public override string Name => "calendar";
        public override string BaseUri => Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_URL") ?? "https://www.googleapis.com/calendar/v3/";
        public override string BasePath => "calendar/v3/";
        public override IList<string> Features => Array.Empty<string>();
    }

    public abstract class CalendarRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        protected CalendarRequest(IClientService service, string restPath) : base(service)
        {
            RestPath = restPath;
        }

        public override string HttpMethod => "GET";
        public override string RestPath { get; }

        protected void AddParameter(string name, string type, bool isRequired = false) =>
            RequestParameters.Add(name, new Parameter { Name = name, ParameterType = type, IsRequired = isRequired });
    }

    public class CalendarListResource
    {
        private readonly IClientService service;

        public CalendarListResource(IClientService service) => this.service = service;

        public ListRequest List() => new ListRequest(service);

        public GetRequest Get(string calendarId) => new GetRequest(service, calendarId);

        /// <summary>
        /// Only pageToken can be set here. The real calendar-list request also takes maxResults,
        /// showHidden, showDeleted and others.
        /// </summary>
        public class ListRequest : CalendarRequest<Data.CalendarList>
        {
            public ListRequest(IClientService service) : base(service, "users/me/calendarList") => InitParameters();

            public override string MethodName => "list";

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }

            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("pageToken", "query");
            }
        }

        public class GetRequest : CalendarRequest<Data.CalendarListEntry>
        {
            public GetRequest(IClientService service, string calendarId) : base(service, "users/me/calendarList/{calendarId}")
            {
                CalendarId = calendarId;
                InitParameters();
            }

            public override string MethodName => "get";

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; }

            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("calendarId", "path", true);
            }
        }
    }

    public class EventsResource
    {
        private readonly IClientService service;

        public EventsResource(IClientService service) => this.service = service;

        public ListRequest List(string calendarId) => new ListRequest(service, calendarId);

        /// <summary>
        /// Only these five parameters exist here. The real events request also takes maxResults,
        /// orderBy, q, timeZone and others.
        /// </summary>
        public class ListRequest : CalendarRequest<Data.Events>
        {
            public ListRequest(IClientService service, string calendarId) : base(service, "calendars/{calendarId}/events")
            {
                CalendarId = calendarId;
                InitParameters();
            }

            public override string MethodName => "list";

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; }

            /// <summary>
            /// Expands recurring events into their single instances.
            /// </summary>
            [RequestParameter("singleEvents", RequestParameterType.Query)]
            public virtual bool? SingleEvents { get; set; }

            [RequestParameter("timeMin", RequestParameterType.Query)]
            public virtual string TimeMinRaw { get; private set; }

            [RequestParameter("timeMax", RequestParameterType.Query)]
            public virtual string TimeMaxRaw { get; private set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }

            public DateTimeOffset? TimeMinDateTimeOffset
            {
                get => TimeMinRaw == null ? null : DateTimeOffset.Parse(TimeMinRaw);
                set => TimeMinRaw = value?.ToString("yyyy-MM-dd'T'HH:mm:ssK");
            }

            public DateTimeOffset? TimeMaxDateTimeOffset
            {
                get => TimeMaxRaw == null ? null : DateTimeOffset.Parse(TimeMaxRaw);
                set => TimeMaxRaw = value?.ToString("yyyy-MM-dd'T'HH:mm:ssK");
            }

            protected override void InitParameters()
            {
                base.InitParameters();
                AddParameter("calendarId", "path", true);
                AddParameter("singleEvents", "query");
                AddParameter("timeMin", "query");
                AddParameter("timeMax", "query");
                AddParameter("pageToken", "query");
            }
        }
    }

    public class ColorsResource
    {
        private readonly IClientService service;

        public ColorsResource(IClientService service) => this.service = service;

        public GetRequest Get() => new GetRequest(service);

        public class GetRequest : CalendarRequest<Data.Colors>
        {
            public GetRequest(IClientService service) : base(service, "colors") => InitParameters();

            public override string MethodName => "get";
        }
    }
}
