/*
 * Backs a single-page wizard for adding or editing an Exchange calendar timeline: it checks the
 * stored credentials, lists the account's calendars and saves the chosen ones into a timeline. In
 * edit mode, OnViewLoaded copies the edited timeline's title, interval and token into the form and
 * starts TestConnection at once. TestConnection refreshes the token silently through the
 * authentication service and then loads the calendar list, ticking calendars the timeline already
 * uses. When the wizard tries to finish, CanMoveToNextPage fixes the interval text on the UI
 * thread and calls CreateOrUpdateTimeline, which writes credentials, interval, color and the
 * checked calendars to a new or existing timeline. TestConnection and OnCancel share a
 * cancellation source that is set only while a test is running.
 */
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        #region Fields

        private readonly ITimelineFactory _timelineFactory;
        private readonly Office365Authentication _office365Authentication;
        private readonly Office365Credentials _office365Credentials;
        private readonly Office365CalendarService _office365CalendarService;
        /// <summary>
        /// Set to true only by OnViewLoaded in edit mode; TestConnection passes its negation to
        /// RefreshTokenSilentlyAsync, so a new timeline passes true and an edited one passes false.
        /// </summary>
        private bool _updateTokenCacheFromTimelineOptions;
        private DelegateCommand _testConnectionCommand;
        private string _updateInterval;
        private string _title;
        private bool _connectionStatusVisible;
        private bool _isAuthSuccess;
        private Exception _error;
        private bool _noCalendarsSelectedMessageVisible;
        private string _connectionErrorHelpTopic;
        private bool _calendarListVisible;
        private Office365CalendarViewModelItem[] _calendarList;
        /// <summary>
        /// Created at the start of each TestConnection and cleared in its finally block, so
        /// OnCancel sees a non-null source only while a test is in progress.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        #endregion Fields

        #region Properties

        public DelegateCommand TestConnectionCommand
        {
            get
            {
                return _testConnectionCommand;
            }

            set
            {
                _testConnectionCommand = value;
            }
        }

        /// <summary>
        /// Holds the interval as text in seconds; CanMoveToNextPage resets invalid text before
        /// CreateOrUpdateTimeline parses it with int.Parse.
        /// </summary>
        public string UpdateInterval
        {
            get
            {
                return _updateInterval;
            }

            set
            {
                if (_updateInterval == value)
                    return;

                _updateInterval = value;

                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        public string Title
        {
            get
            {
                return _title;
            }

            set
            {
                if (_title == value)
                    return;

                _title = value;

                OnPropertyChanged(nameof(Title));
            }
        }

        public bool ConnectionStatusVisible
        {
            get
            {
                return _connectionStatusVisible;
            }

            set
            {
                if (_connectionStatusVisible == value) return;

                _connectionStatusVisible = value;

                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        public bool IsAuthSuccess
        {
            get
            {
                return _isAuthSuccess;
            }

            set
            {
                if (_isAuthSuccess == value) return;

                _isAuthSuccess = value;

                OnPropertyChanged(nameof(IsAuthSuccess));
            }
        }

        public Exception Error
        {
            get
            {
                return _error;
            }

            set
            {
                // Exceptions are compared by reference, so only assigning a different exception or
                // null raises a change notification.
                if (_error == value) return;

                _error = value;

                OnPropertyChanged(nameof(Error));
            }
        }

        public bool NoCalendarsSelectedMessageVisible
        {
            get
            {
                return _noCalendarsSelectedMessageVisible;
            }

            set
            {
                if (_noCalendarsSelectedMessageVisible == value) return;

                _noCalendarsSelectedMessageVisible = value;

                OnPropertyChanged(nameof(NoCalendarsSelectedMessageVisible));
            }
        }

        public string ConnectionErrorHelpTopic
        {
            get
            {
                return _connectionErrorHelpTopic;
            }
            set
            {
                if (_connectionErrorHelpTopic == value)
                    return;

                _connectionErrorHelpTopic = value;

                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }

        public bool CalendarListVisible
        {
            get { return _calendarListVisible; }
            set
            {
                if (_calendarListVisible == value) return;

                _calendarListVisible = value;

                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        public Office365CalendarViewModelItem[] CalendarList
        {
            get { return _calendarList; }
            set
            {
                // Only replacing the array raises a notification; ticking an item changes its
                // IsChecked without touching this property.
                if (_calendarList == value) return;

                _calendarList = value;

                OnPropertyChanged(nameof(CalendarList));
            }
        }

        #endregion Properties

        #region Constructors

        public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory,
            Office365Credentials credentials,
            Office365Authentication authentication,
            Office365CalendarService office365CalendarService)
        {
            _timelineFactory = timelineFactory;
            _office365Credentials = credentials;
            _office365Authentication = authentication;
            _office365CalendarService = office365CalendarService;

            // Name and Title both start as the wizard caption; OnViewLoaded replaces Title when a
            // timeline is being edited.
            Name = Translation.Current[ExchangeCalendarTranslations.AddExchangeCalendarTimelineWizardTitle];
            Title = Translation.Current[ExchangeCalendarTranslations.AddExchangeCalendarTimelineWizardTitle];
            // Read as seconds later by TimeSpan.FromSeconds, so the default is a five-second
            // interval.
            UpdateInterval = "5";
            HelpTopic = WebTopics.HelpAddExchangeTimeline;
            IsAuthSuccess = false;
            // Enabled at first; OnViewLoaded disables it in edit mode, and only a failed test
            // turns it back on.
            TestConnectionCommand = new DelegateCommand(TestConnection)
            {
                CanExecute = true,
            };

            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        #endregion Constructors

        #region Methods

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            if (this.State.EditedTimeline != null)
            {
                // The cast throws InvalidCastException if the edited timeline is not an
                // ExchangeCalendarTimeline.
                var timeline = (ExchangeCalendarTimeline)this.State.EditedTimeline;
                Title = string.IsNullOrEmpty(this.State.EditedTimeline.DisplayName) ?
                    Translation.Current[ExchangeCalendarTranslations.ExchangeCalendarTimelineDefaultTitle] :
                    this.State.EditedTimeline.DisplayName;

                var updateInterval = this.State.EditedTimeline.UpdateInterval;
                var updateIntervalInSeconds = updateInterval.TotalSeconds;
                // Example: an interval of 5 minutes gives TotalSeconds 300 and the text "300";
                // invariant culture keeps "2.5" rather than "2,5", and CanMoveToNextPage would
                // then reset such a fractional value to "5".
                UpdateInterval = updateIntervalInSeconds.ToString(CultureInfo.InvariantCulture);

                // Global credentials are replaced only when the timeline has a stored token;
                // otherwise the current credentials are used.
                if (timeline.AccessToken != null)
                {
                    _office365Credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
                }

                // Must be set before TestConnection so that the refresh receives false for this
                // edited timeline.
                this._updateTokenCacheFromTimelineOptions = true;
                TestConnection();

                // TestConnection is async void and returns at its first await, so the command is
                // disabled while the test may still be running; a failure re-enables it from the
                // catch block.
                TestConnectionCommand.CanExecute = false;
            }
        }

        private async Task ShowCalendarList()
        {
            var editedTimeline = (ExchangeCalendarTimeline)this.State.EditedTimeline;
            // Replaces the whole list; checked marks come only from the edited timeline's saved
            // calendar ids.
            CalendarList = await this._office365CalendarService.GetCalendarViewModelItems();
            // For a new timeline editedTimeline is null, so every calendar starts unchecked.
            if (editedTimeline != null && editedTimeline.SelectedCalendars != null)
            {
                CalendarList.Each(a =>
                {
                    if (editedTimeline.SelectedCalendars.Contains(a.Id))
                        a.IsChecked = true;
                });
            }

            CalendarListVisible = true;
        }

        private int GetActiveColor()
        {
            // An edited timeline keeps its own color; a new one gets the fixed RGB value 0x32,
            // 0xA8, 0x52.
            if (this.State.EditedTimeline != null)
            {
                return ((ExchangeCalendarTimeline)this.State.EditedTimeline).Color;
            }
            return ColorHelper.RgbValuesToColor(0x32, 0xa8, 0x52);
        }

        /// <summary>
        /// Returns false when no calendar is checked or when any step throws; in the throw case,
        /// Error and IsAuthSuccess carry the failure to the view.
        /// </summary>
        private bool CreateOrUpdateTimeline()
        {
            try
            {
                ExchangeCalendarTimeline timeline;
                if (this.State.EditedTimeline == null)
                {
                    // The source id is passed as both factory arguments and also stored as
                    // SourceTypeName.
                    timeline = (ExchangeCalendarTimeline)this._timelineFactory.Create(ExchangeCalendarPluginServiceConfigurator.ExchangeCalendarSourceId, ExchangeCalendarPluginServiceConfigurator.ExchangeCalendarSourceId);
                    timeline.SourceTypeName = ExchangeCalendarPluginServiceConfigurator.ExchangeCalendarSourceId;
                }
                else
                {
                    timeline = (ExchangeCalendarTimeline)this.State.EditedTimeline;
                }

                timeline.DisplayName = string.IsNullOrEmpty(Title)
                    ? Translation.Current[ExchangeCalendarTranslations.EditConfigurationsSourceDisplayName]
                    : Title;

                // Empty text falls back to DefaultFetchInterval; non-numeric text makes int.Parse
                // throw, which the catch block turns into Error.
                timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ?
                    ExchangeCalendarPluginServiceConfigurator.DefaultFetchInterval :
                    int.Parse(UpdateInterval));

                timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(this._office365Credentials.ValidUntilUtc);
                timeline.AccessToken = this._office365Credentials.AccessToken;
                timeline.Color = GetActiveColor();
                timeline.SerializedTokenCacheFormat = this._office365Credentials.SerializedTokenCacheFormat;

                // The stored user email and name properties are removed on every save, whether or
                // not they were present.
                timeline.Properties.TryRemove(ExchangeCalendarPluginServiceConfigurator.ExchangeCalendarUserEmailId, out _);
                timeline.Properties.TryRemove(ExchangeCalendarPluginServiceConfigurator.ExchangeCalendarUserNameId, out _);
                // Each element is cast to int for storage; when the credentials hold no cache, the
                // timeline's previous value is left as it was.
                if (this._office365Credentials.SerializedTokenCache != null)
                {
                    timeline.SerializedTokenCache = this._office365Credentials.SerializedTokenCache.Select(a => (int)a).ToArray();
                }

                timeline.SourceAddress = "";

                // A null list means no test has succeeded yet and counts as empty, so the
                // no-calendars message is shown.
                var calendars = (this.CalendarList ?? new Office365CalendarViewModelItem[0]).Where(a => a.IsChecked).ToArray();
                // Name, interval, token and color are already written to the timeline at this
                // point, so in edit mode those changes stay on the object even when this returns
                // false.
                if (!calendars.Any())
                {
                    ViewHelper.ShowMessage(Application.Current.MainWindow, Translation.Current[ExchangeCalendarTranslations.EditImpersonationCalendarsTitle],
                        Translation.Current[ExchangeCalendarTranslations.NoCalendarsSelected], MessageButtons.Ok);
                    NoCalendarsSelectedMessageVisible = true;
                    return false;
                }

                NoCalendarsSelectedMessageVisible = false;

                timeline.SelectedCalendars = calendars.Select(a => a.Id).ToArray();

                // A new timeline is added to the wizard state; an edited one is updated in place.
                if (this.State.EditedTimeline == null)
                {
                    this.State.AddTimeline(timeline);
                }
                else
                {
                    this.State.UpdateTimeline(timeline);
                }
            }
            catch (Exception e)
            {
                // Any failure while building the timeline is reported through the connection-error
                // view, not rethrown.
                IsAuthSuccess = false;
                Error = e;
                return false;
            }

            return true;
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // There is no following page; IsLastPage is true, so finishing goes through
            // CanMoveToNextPage.
            return null;
        }

        public override async Task<bool> CanMoveToNextPage()
        {
            // The thread-pool task only marshals back through Dispatcher.Invoke, so validation,
            // the message box and the property updates all run on the UI thread while the caller
            // awaits.
            return await Task.Run(() =>
            {
                return Application.Current.Dispatcher.Invoke(() =>
                {
                    if (string.IsNullOrEmpty(UpdateInterval) ||
                        !int.TryParse(UpdateInterval, out _))
                    {
                        // Any text that is not an integer, such as "abc" or "2.5", is quietly
                        // reset to the five-second default.
                        UpdateInterval = "5";
                    }

                    if (!CreateOrUpdateTimeline())
                    {
                        // The connection-error panel is shown only when the failure was not the
                        // no-calendars case, so the two messages are never visible together.
                        this.ConnectionStatusVisible = !this.NoCalendarsSelectedMessageVisible;
                        return false;
                    }

                    return true;
                });
            });
        }

        public override bool IsLastPage
        {
            get
            {
                return true;
            }
        }

        private bool EnableTestConnectionCommand()
        {
            // The assignment expression makes this return true every time; it returns a bool so
            // that Dispatcher.Invoke can run it as a function.
            return this.TestConnectionCommand.CanExecute = true;
        }

        /// <summary>
        /// Because this is async void, each exception from the refresh or the calendar listing is
        /// handled here and never reaches the caller.
        /// </summary>
        private async void TestConnection()
        {
            try
            {
                // Clears the previous result so that stale error or warning panels vanish while
                // the new test runs.
                Error = null;
                ConnectionStatusVisible = false;
                NoCalendarsSelectedMessageVisible = false;

                IsRefreshing = true;
                // A fresh source for each run; its token goes to the token refresh but not to the
                // calendar listing.
                this._cancellationTokenSource = new CancellationTokenSource();
                ShowCancelButton = true;
                await this._office365Authentication.RefreshTokenSilentlyAsync(_updateTokenCacheFromTimelineOptions == false, this._cancellationTokenSource.Token).ConfigureAwait(false);
                await ShowCalendarList().ConfigureAwait(false);
                IsAuthSuccess = true;
            }
            catch (Exception e)
            {
                Error = e;
                ApplicationLog.WriteError(e);
                // The command state is changed through the dispatcher, since the code after
                // ConfigureAwait(false) may run off the UI thread.
                Application.Current.Dispatcher.Invoke(EnableTestConnectionCommand);
                IsAuthSuccess = false;
                ConnectionStatusVisible = true;
                CalendarListVisible = false;
            }

            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Cleared so that a cancel after the test has ended no longer cancels or closes
                // anything.
                this._cancellationTokenSource = null;
            }
        }

        protected override void OnCancel()
        {
            // With no test running, this override does nothing and does not request a close;
            // during a test it cancels the refresh, disposes the source and closes with Cancel.
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource.Dispose();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }

        #endregion Methods
    }
}
