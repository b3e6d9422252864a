// Stand-in for the three calendar services (Microsoft Graph under /v1.0/, Google Calendar v3 under
// /calendar/v3/, Exchange Web Services at /EWS/Exchange.asmx), answering from one data file.
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;

namespace CalendarServer;

public static class CalendarServerApp
{
    /// <summary>
    /// Pages hold two items, so a few events already span several pages; the real services page far
    /// larger.
    /// </summary>
    private const int PageSize = 2;
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
    private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";

    public static WebApplication Build(string dataFile, params string[] urls)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(urls);
        if (urls.Any(u => u.StartsWith("https:", StringComparison.OrdinalIgnoreCase)))
        {
            var folder = AppContext.BaseDirectory;
            var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(folder, "localhost.crt"), Path.Combine(folder, "localhost.key"));
            builder.WebHost.UseKestrelHttpsConfiguration().ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
        }
        var app = builder.Build();
        MapGraph(app, dataFile);
        MapGoogle(app, dataFile);
        app.MapPost("/EWS/Exchange.asmx", (Delegate)((HttpContext context) => FindItem(context, CalendarData.Load(dataFile))));
        return app;
    }

    /// <summary>
    /// Only the one token from the data file is accepted, compared against the whole header,
    /// whereas the real services check tokens they issued.
    /// </summary>
    private static bool HasBearer(HttpContext context, CalendarData data) =>
        context.Request.Headers.Authorization == "Bearer " + data.AccessToken;

    private static void MapGraph(WebApplication app, string dataFile)
    {
        var graph = app.MapGroup("/v1.0/me").AddEndpointFilter(async (context, next) =>
            HasBearer(context.HttpContext, CalendarData.Load(dataFile)) ? await next(context)
                : Results.Json(new { error = new { code = "InvalidAuthenticationToken", message = "Access token is invalid." } }, statusCode: 401));

        graph.MapGet("/calendars", () => Results.Json(new
        {
            value = CalendarData.Load(dataFile).Calendars.Select(c => new { id = c.Id, name = c.Name, hexColor = c.Color, isDefaultCalendar = c.IsDefault })
        }));

        graph.MapGet("/mailboxSettings/timeZone", () => Results.Json(new { value = CalendarData.Load(dataFile).TimeZone }));

        graph.MapGet("/calendars/{id}/calendarView", (HttpContext context, string id, string startDateTime, string endDateTime, int? skip) =>
        {
            var data = CalendarData.Load(dataFile);
            var calendar = data.Calendars.FirstOrDefault(c => c.Id == id);
            if (calendar == null)
                return Results.Json(new { error = new { code = "ErrorItemNotFound", message = "The specified object was not found in the store." } }, statusCode: 404);
            var from = DateTimeOffset.Parse(startDateTime, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
            var to = DateTimeOffset.Parse(endDateTime, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
            // Prefer: outlook.timezone="ZONE" asks for times in that zone; without it they are in UTC.
            var prefer = context.Request.Headers["Prefer"].ToString();
            var zoneName = prefer.Contains("outlook.timezone=\"") ? prefer.Split('"')[1] : "UTC";
            var zone = TimeZoneInfo.FindSystemTimeZoneById(zoneName);
            var events = data.EventsOverlapping(calendar, from, to).ToList();
            var offset = skip ?? 0;
            object Time(Event e, DateTime time) => new
            {
                dateTime = (e.IsAllDay ? time : TimeZoneInfo.ConvertTime(data.ToUtc(time), zone).DateTime).ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff", CultureInfo.InvariantCulture),
                timeZone = zoneName
            };
            return Results.Json(new Dictionary<string, object>
            {
                ["value"] = events.Skip(offset).Take(PageSize).Select(e => new
                {
                    id = e.Id, subject = e.Subject, bodyPreview = e.Description, isAllDay = e.IsAllDay, categories = e.Categories,
                    location = new { displayName = e.Location }, start = Time(e, e.Start), end = Time(e, e.End)
                }),
                ["@odata.nextLink"] = offset + PageSize < events.Count
                    ? $"{context.Request.Scheme}://{context.Request.Host}{context.Request.Path}?startDateTime={Uri.EscapeDataString(startDateTime)}&endDateTime={Uri.EscapeDataString(endDateTime)}&skip={offset + PageSize}"
                    : null
            });
        });
    }

    private static void MapGoogle(WebApplication app, string dataFile)
    {
        var google = app.MapGroup("/calendar/v3").AddEndpointFilter(async (context, next) =>
            HasBearer(context.HttpContext, CalendarData.Load(dataFile)) ? await next(context)
                : Results.Json(new { error = new { code = 401, message = "Invalid Credentials" } }, statusCode: 401));

        object Entry(CalendarData data, Calendar c) => new
        {
            kind = "calendar#calendarListEntry", id = c.Id, summary = c.Name,
            backgroundColor = c.Color, colorId = (data.Calendars.IndexOf(c) + 1).ToString(CultureInfo.InvariantCulture)
        };

        google.MapGet("/users/me/calendarList", () =>
        {
            var data = CalendarData.Load(dataFile);
            return Results.Json(new { kind = "calendar#calendarList", items = data.Calendars.Select(c => Entry(data, c)) });
        });

        google.MapGet("/users/me/calendarList/{calendarId}", (string calendarId) =>
        {
            var data = CalendarData.Load(dataFile);
            var calendar = data.Calendars.FirstOrDefault(c => c.Id == calendarId);
            return calendar == null ? Results.Json(new { error = new { code = 404, message = "Not Found" } }, statusCode: 404) : Results.Json(Entry(data, calendar));
        });

        google.MapGet("/colors", () => Results.Json(new
        {
            kind = "calendar#colors",
            calendar = CalendarData.Load(dataFile).Calendars.Select((c, i) => (c, i)).ToDictionary(x => (x.i + 1).ToString(CultureInfo.InvariantCulture), x => new { background = x.c.Color })
        }));

        google.MapGet("/calendars/{calendarId}/events", (string calendarId, string timeMin, string timeMax, int? pageToken) =>
        {
            var data = CalendarData.Load(dataFile);
            var calendar = data.Calendars.FirstOrDefault(c => c.Id == calendarId);
            if (calendar == null)
                return Results.Json(new { error = new { code = 404, message = "Not Found" } }, statusCode: 404);
            var events = data.EventsOverlapping(calendar, DateTimeOffset.Parse(timeMin, CultureInfo.InvariantCulture), DateTimeOffset.Parse(timeMax, CultureInfo.InvariantCulture)).ToList();
            // The page token is the item offset as a number; Google's tokens are opaque strings.
            var offset = pageToken ?? 0;
            object Time(Event e, DateTime time) => e.IsAllDay
                ? new { date = time.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }
                : new { dateTime = data.InMailboxZone(time).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture) };
            return Results.Json(new
            {
                kind = "calendar#events",
                items = events.Skip(offset).Take(PageSize).Select(e => new
                {
                    id = e.Id, summary = e.Subject, location = e.Location, description = e.Description, start = Time(e, e.Start), end = Time(e, e.End)
                }),
                nextPageToken = offset + PageSize < events.Count ? (offset + PageSize).ToString(CultureInfo.InvariantCulture) : null
            });
        });
    }

    /// <summary>
    /// EWS FindItem on the calendar folder with a calendar view: the default calendar's items that
    /// overlap the view, times in UTC.
    /// </summary>
    private static async Task<IResult> FindItem(HttpContext context, CalendarData data)
    {
        var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(data.UserName + ":" + data.Password));
        if (context.Request.Headers.Authorization != expected)
        {
            context.Response.Headers.WWWAuthenticate = "Basic realm=\"EWS\"";
            return Results.StatusCode(401);
        }
        var request = await XDocument.LoadAsync(context.Request.Body, LoadOptions.None, context.RequestAborted);
        var view = request.Descendants(Messages + "CalendarView").FirstOrDefault();
        var folder = request.Descendants(Types + "DistinguishedFolderId").FirstOrDefault();
        XElement message;
        if (view == null || (string)folder?.Attribute("Id") != "calendar")
        {
            message = new XElement(Messages + "FindItemResponseMessage", new XAttribute("ResponseClass", "Error"),
                new XElement(Messages + "MessageText", "Only FindItem with a calendar view on the calendar folder is served."),
                new XElement(Messages + "ResponseCode", "ErrorInvalidRequest"));
        }
        else
        {
            var from = DateTimeOffset.Parse((string)view.Attribute("StartDate"), CultureInfo.InvariantCulture);
            var to = DateTimeOffset.Parse((string)view.Attribute("EndDate"), CultureInfo.InvariantCulture);
            // Always answers from the default calendar with every overlapping item, ignoring
            // MaxEntriesReturned, which EWS enforces.
            var items = data.EventsOverlapping(data.Calendars.First(c => c.IsDefault), from, to).Select(e => new XElement(Types + "CalendarItem",
                new XElement(Types + "ItemId", new XAttribute("Id", e.Id), new XAttribute("ChangeKey", "0")),
                new XElement(Types + "Subject", e.Subject),
                new XElement(Types + "Categories", e.Categories.Select(c => new XElement(Types + "String", c))),
                new XElement(Types + "Start", data.ToUtc(e.Start).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)),
                new XElement(Types + "End", data.ToUtc(e.End).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)),
                new XElement(Types + "IsAllDayEvent", e.IsAllDay ? "true" : "false"),
                new XElement(Types + "Location", e.Location))).ToList();
            message = new XElement(Messages + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"),
                new XElement(Messages + "ResponseCode", "NoError"),
                new XElement(Messages + "RootFolder", new XAttribute("TotalItemsInView", items.Count), new XAttribute("IncludesLastItemInRange", "true"),
                    new XElement(Types + "Items", items)));
        }
        var response = new XDocument(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap),
            new XElement(Soap + "Body",
                new XElement(Messages + "FindItemResponse", new XAttribute(XNamespace.Xmlns + "m", Messages), new XAttribute(XNamespace.Xmlns + "t", Types),
                    new XElement(Messages + "ResponseMessages", message)))));
        return Results.Text(response.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8");
    }
}
