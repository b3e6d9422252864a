/*
 * Gives calendar timelines access to Office 365 calendars. Each public call first runs
 * ConnectAsync, which reuses the shared credentials while they stay valid for at least ten more
 * minutes. Otherwise it signs in or refreshes the token, and then it passes the access token to
 * DataAccessApi. If a timeline was passed and renewal happened, the new token data is copied onto
 * that timeline and saved. The saved timestamp is then stored back on it.
 */
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using Timeline = Finkit.ManicTime.Plugins.Timelines.Timeline;
using ClientColorHelper = Finkit.ManicTime.Client.Main.Logic.ClientColorHelper;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarService
    {
        private readonly Office365Authentication _authentication;
        /// <summary>
        /// Holds the access token, expiry and token cache. They are read again after each
        /// ConnectAsync, and nothing in this class writes to them.
        /// </summary>
        private readonly Office365Credentials _credentials;
        private readonly TimelinesMessageClient _timelinesMessageClient;
        private readonly DataAccessApi _dataAccessApi;

        public Office365CalendarService(Office365Credentials globCredentials, Office365Authentication authentication,
                                        TimelinesMessageClient timelinesMessageClient, DataAccessApi dataAccessApi)
        {
            this._credentials = globCredentials;
            this._authentication = authentication;
            this._dataAccessApi = dataAccessApi;
            this._timelinesMessageClient = timelinesMessageClient;
        }

        public async Task<Office365CalendarData[]> GetCalendars(ExchangeCalendarTimeline timeline = null)
        {
            await ConnectAsync(timeline).ConfigureAwait(false);
            return await _dataAccessApi.GetCalendars(_credentials.AccessToken).ConfigureAwait(false);
        }

        public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
        {
            var calendars = await GetCalendars().ConfigureAwait(false);

            // Calendars start unchecked. An empty color falls back to the default calendar color,
            // and any other value is parsed to ARGB.
            return calendars.Select(a => new Office365CalendarViewModelItem
            {
                Id = a.Id,
                Name = a.Name,
                IsChecked = false,
                CalendarColor = ClientColorHelper.FromArgb(a.Color.IsNullOrEmpty()
                    ? Office365DefaultCalendarColor.Get() : ColorHelper.ToArgb(a.Color))
            }).ToArray();
        }

        public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(DateTime from, DateTime to,
                                                                                       ExchangeCalendarTimeline timeline = null)
        {
            await ConnectAsync(timeline).ConfigureAwait(false);

            var calendars = await _dataAccessApi.GetCalendars(_credentials.AccessToken).ConfigureAwait(false);
            var selectedCalendarIds = timeline?.SelectedCalendars;

            // If there are no selected ids (no timeline, or an empty list), only the calendars
            // flagged as default are used. Otherwise the selected calendars are used, and ids with
            // no matching calendar are skipped.
            var selectedCalendars = !selectedCalendarIds.IsNullOrEmpty()
                ? calendars.Where(a => selectedCalendarIds.Contains(a.Id)).ToList()
                : calendars.Where(a => a.IsDefault).ToList();

            foreach (var calendar in selectedCalendars)
            {
                // All items of a calendar are collected before it is yielded. Callers receive one
                // complete calendar at a time, in the order GetCalendars returned them.
                var items = await GetCalendarItems(calendar.Id, from, to).ToArrayAsync();

                yield return new CalendarWithItems(calendar, items);
            }

            async IAsyncEnumerable<CalendarItem> GetCalendarItems(string calendarId, DateTime fromDate, DateTime toDate)
            {
                await foreach (var item in _dataAccessApi.GetCalendarItemsForCalendar(_credentials.AccessToken, calendarId, fromDate, toDate)
                                                         .ConfigureAwait(false))
                {
                    yield return item;
                }
            }
        }

        public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline timeline = null)
        {
            await ConnectAsync(timeline).ConfigureAwait(false);

            return await _dataAccessApi.GetCalendarTimeZoneSetting(_credentials.AccessToken).ConfigureAwait(false);
        }

        private async Task ConnectAsync(ExchangeCalendarTimeline timeline, CancellationToken cancellationToken = default)
        {
            var timeBuffer = TimeSpan.FromMinutes(10);

            // Example: a token that expires at 12:05 and is checked at 12:00 fails this test,
            // because 12:05 is earlier than 12:10, so it is renewed.
            if (_credentials.ValidUntilUtc >= DateTime.UtcNow.Add(timeBuffer))
            {
                return;
            }

            // A missing token cache leaves nothing to refresh from, so a full sign-in runs
            // instead.
            if (_credentials.SerializedTokenCache == null)
            {
                await _authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await _authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);
            }

            // The early return above skips this step, so a timeline is only rewritten and saved
            // when the token was renewed.
            if (timeline != null)
            {
                UpdateTimelineSupportMetadata(timeline);
            }
        }

        private void UpdateTimelineSupportMetadata(ExchangeCalendarTimeline timeline)
        {
            timeline.AccessToken = _credentials.AccessToken;
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_credentials.ValidUntilUtc);
            // Each element of the cache is cast to int before it is stored on the timeline.
            timeline.SerializedTokenCache = _credentials.SerializedTokenCache.Select(a => (int)a).ToArray();
            timeline.SerializedTokenCacheFormat = _credentials.SerializedTokenCacheFormat;

            // This waits for the save to finish. Copying back the returned timestamp keeps the
            // in-memory timeline matched with the stored one.
            var savedTimeline = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
            timeline.Timestamp = savedTimeline.Timestamp;
        }
    }
}
