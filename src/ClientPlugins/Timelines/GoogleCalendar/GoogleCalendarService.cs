/*
 * Connects a timeline to Google Calendar with read-only access and fetches its calendars and
 * events. Each public call first authorizes through GetCredentialsAsync, then builds a fresh
 * CalendarService and hands it to GoogleApiService helpers. Tokens are stored per timeline key in
 * a file data store. Color definitions are fetched once, on the first event request, and kept for
 * later calls. Calendar list entries are turned into unchecked list items with a WPF background
 * brush.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using ManicTime.GoogleCalendar;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarService
{
    private readonly FileDataStore _fileDataStore;
    private readonly string _clientSecret;
    private readonly string _clientId;

    /// <summary>
    /// Loaded by GetCalendarColors only while null, so setting it to null makes the next
    /// GetCalendarEvents call reload it.
    /// </summary>
    private IDictionary<string, ColorDefinition> _calendarColors;

    public IDictionary<string, ColorDefinition> CalendarColors
    {
        get => _calendarColors;
        set => _calendarColors = value;
    }

    public GoogleCalendarService(string keyPath)
    {
        _clientSecret = "YOUR_CLIENT_SECRET";
        _clientId = "YOUR_CLIENT_ID.apps.googleusercontent.com";
        // keyPath is a full path, so tokens are kept in that folder itself.
        _fileDataStore = new FileDataStore(keyPath, fullPath: true);
    }

    /// <summary>
    /// timelineKey is the user key under which the broker stores the token in _fileDataStore, so
    /// each timeline keeps its own authorization and a stored token is reused instead of prompting
    /// again. An ArgumentException is replaced by a plain Exception with a cookie hint, and the
    /// original exception is not attached.
    /// </summary>
    public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
    {
        try
        {
            var secrets = new ClientSecrets
            {
                ClientId = _clientId,
                ClientSecret = _clientSecret
            };

            return await GoogleWebAuthorizationBroker.AuthorizeAsync(
                secrets,
                new[] { CalendarService.Scope.CalendarReadonly },
                timelineKey,
                cancellationToken,
                _fileDataStore
            ).ConfigureAwait(false);
        }
        catch (ArgumentException)
        {
            throw new Exception(
                @"To fetch calendar events please let 'mediamonkey.com' and 'google.com' cookies to work in Chrome incognito mode.");
        }
    }

    public async Task<CalendarEventGroup[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
    {
        // Colors are passed into the event fetch, so they are loaded first, using a separately
        // authorized service.
        if (CalendarColors == null) await GetCalendarColors(timelineKey);
        var service = await GetCalendarService(timelineKey).ConfigureAwait(false);
        return await GoogleApiService.GetCalendarEventsAsync(service, from, to, calendarIds, CalendarColors).ConfigureAwait(false);
    }

    public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
    {
        var service = await GetCalendarService(timelineKey).ConfigureAwait(false);
        var calendarList = await GoogleApiService.GetCalendarListAsync(service);
        return calendarList
            .Items
            .Select(CalendarListEntryToCalendarListItem)
            .ToArray();
    }

    private async Task GetCalendarColors(string timelineKey)
    {
        var service = await GetCalendarService(timelineKey).ConfigureAwait(false);
        CalendarColors = await GoogleApiService.GetColorsAsync(service);
    }

    private GoogleCalendarListItem CalendarListEntryToCalendarListItem(CalendarListEntry calendarEntry)
    {
        // The calendar's background color string goes through ColorHelper.ToArgb to a packed ARGB
        // int, then to a WPF color.
        return new GoogleCalendarListItem
        {
            IsChecked = false,
            Summary = calendarEntry.Summary,
            Id = calendarEntry.Id,
            Description = calendarEntry.Description,
            BackgroundColor = new SolidColorBrush(MediaColorFromInt(ColorHelper.ToArgb(calendarEntry.BackgroundColor))),
        };
    }

    /// <summary>
    /// Unpacks a 32-bit ARGB int into WPF channels; for example 0xFF3366CC gives A 255, R 0x33, G
    /// 0x66, B 0xCC.
    /// </summary>
    private System.Windows.Media.Color MediaColorFromInt(int color)
    {
        var clr = System.Drawing.Color.FromArgb(color);
        return System.Windows.Media.Color.FromArgb(clr.A, clr.R, clr.G, clr.B);
    }

    private async Task<CalendarService> GetCalendarService(string timelineKey)
    {
        // CancellationToken.None means this authorization wait cannot be cancelled by callers.
        var credential = await GetCredentialsAsync(timelineKey, CancellationToken.None);
        return new CalendarService(new BaseClientService.Initializer
        {
            HttpClientInitializer = credential,
            ApplicationName = "Google Calendar for ManicTime",
        });
    }
}
