/*
 * Wizard page that lists the Outlook calendar folders, lets the user tick some, and on Next builds
 * or updates an Outlook calendar timeline in the shared wizard state. OnViewLoaded loads the
 * folders and, when a timeline is being edited, ticks its saved calendars and copies its title,
 * interval and category flag into the bound properties. CanMoveToNextPage repairs the interval
 * text and calls ValidateConnection. ValidateConnection writes the settings onto the timeline,
 * fetches today's events and only then adds or updates the timeline in State. The page is the
 * wizard's last one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.TimeProviders;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;

        public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            _timelineFactory = timelineFactory;
            _timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;

            Name = Translation.Current["AddOutlookCalendarSourceTimelineTitle"];
            Title = Translation.Current["AddOutlookCalendarSourceTimelineTitle"];
            // The interval is kept as text in seconds for the input box and parsed only when the
            // timeline is built.
            UpdateInterval = "60";
            HelpTopic = WebTopics.HelpAddOutlookTimeline;
            UseCategories = true;
        }

        private string updateInterval;
        public string UpdateInterval
        {
            get => updateInterval;
            set
            {
                if (updateInterval == value)
                {
                    return;
                }

                updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        private string title;
        public string Title
        {
            get => title;
            set
            {
                if (title == value)
                {
                    return;
                }

                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        private List<OutlookCalendarModelItem> outlookCalendars;
        public List<OutlookCalendarModelItem> OutlookCalendars
        {
            get => outlookCalendars;
            set
            {
                if (outlookCalendars == value)
                {
                    return;
                }

                outlookCalendars = value;
                OnPropertyChanged(nameof(OutlookCalendars));
            }
        }

        private bool connectionStatusVisible;
        public bool ConnectionStatusVisible
        {
            get => connectionStatusVisible;
            set
            {
                if (connectionStatusVisible == value)
                {
                    return;
                }

                connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        private Exception error;
        public Exception Error
        {
            get => error;
            set
            {
                if (error == value)
                {
                    return;
                }

                error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        /// <summary>
        /// This property has no setter, so OnViewLoaded raises its change notification by hand once
        /// the calendar list is filled.
        /// </summary>
        public bool MultipleCalendars => OutlookCalendars != null && OutlookCalendars.Count > 1;

        private bool useCategories;
        public bool UseCategories
        {
            get => useCategories;
            set
            {
                if (useCategories == value)
                {
                    return;
                }

                useCategories = value;
                OnPropertyChanged(nameof(UseCategories));
            }
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            try
            {
                // If listing the folders fails, the error is shown and the wizard is cancelled;
                // the early return keeps the code below from reading a null list.
                OutlookCalendars = OutlookCalendarImporter.GetAllCalendarFolders().Select(f => new OutlookCalendarModelItem
                {
                    OutlookCalendarFolder = f
                }).ToList();
            }
            catch (Exception ex)
            {
                ViewHelper.ShowError(WindowHost, ex);
                OnCloseRequested(MessageButtons.Cancel);
                return;
            }

            // With exactly one folder it is ticked in advance, because MultipleCalendars is false
            // for a list of one.
            if (OutlookCalendars.Count == 1)
            {
                OutlookCalendars[0].IsChecked = true;
            }

            if (State.EditedTimeline != null)
            {
                // Folders are matched by Id against the edited timeline's calendars. A saved
                // calendar with no matching folder stays unticked, so it drops out when
                // ValidateConnection rebuilds the list from ticked items only.
                OutlookCalendars.Where(a =>
                    ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.Any(c =>
                        c.OutlookCalendarId == a.OutlookCalendarFolder.Id))
                    .Each(a => a.IsChecked = true);

                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? Translation.Current["AddOutlookCalendarSourceTimelineDefaultTitle"]
                    : State.EditedTimeline.DisplayName;

                // A 60-second TimeSpan becomes the text "60".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
                UseCategories = ((OutlookCalendarTimeline)State.EditedTimeline).UseCategories;
            }

            OnPropertyChanged(nameof(MultipleCalendars));
        }

        public override System.Threading.Tasks.Task<bool> CanMoveToNextPage()
        {
            // The body is dispatched back to the UI thread, so the bound properties are read and
            // set there, while the caller still gets a Task to await.
            return System.Threading.Tasks.Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Empty or non-integer text such as "abc" is reset to "60", so the
                        // int.Parse in ValidateConnection gets a parseable value.
                        if (string.IsNullOrEmpty(UpdateInterval) ||
                            !int.TryParse(UpdateInterval, out _))
                        {
                            UpdateInterval = "60";
                        }

                        if (ValidateConnection())
                        {
                            return true;
                        }

                        // This is reached when no calendar is ticked or when the build or fetch
                        // threw; in the throw case Error already holds the exception.
                        ConnectionStatusVisible = true;
                        return false;
                    }
                )
            );
        }

        /// <summary>
        /// A calendar already in the edited timeline keeps its stored colour, so re-saving does not
        /// recolour it. Any other calendar gets the fixed RGB 129,142,129. SingleOrDefault throws
        /// if two saved entries share an Id, and ValidateConnection catches that as an error.
        /// </summary>
        private int GetCalendarColor(string outlookCalendarId)
        {
            if (State.EditedTimeline != null)
            {
                var existingOutlookCalendar = ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars
                    .SingleOrDefault(a => a.OutlookCalendarId == outlookCalendarId);

                if (existingOutlookCalendar != null)
                {
                    return existingOutlookCalendar.Color;
                }
            }

            return ColorHelper.RgbValuesToColor(129,142,129);
        }

        private bool ValidateConnection()
        {
            try
            {
                // Only ticked folders become calendars, each with a colour from GetCalendarColor.
                var outlookCalendars = OutlookCalendars.Where(a => a.IsChecked).Select(c => new OutlookCalendar
                {
                    Name = c.OutlookCalendarFolder.Name,
                    OutlookCalendarId = c.OutlookCalendarFolder.Id,
                    Color = GetCalendarColor(c.OutlookCalendarFolder.Id)
                }).ToList();

                // Returning false here leaves Error unset, so the status shows without an
                // exception.
                if (outlookCalendars.Count() == 0)
                {
                    return false;
                }

                OutlookCalendarTimeline timeline;
                if (State.EditedTimeline == null)
                {
                    // A new timeline comes from the factory with the plugin's timeline and source
                    // type names.
                    timeline = (OutlookCalendarTimeline)_timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.SourceTypeName);
                    timeline.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;
                }
                else
                {
                    // The edited timeline is changed in place, so the assignments below stay on it
                    // even if the event fetch later throws.
                    timeline = (OutlookCalendarTimeline)State.EditedTimeline;
                }

                timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["AddOutlookCalendarSourceTimelineDefaultTitle"];
                // When called from CanMoveToNextPage the text is already an integer, so "120"
                // gives a two-minute interval.
                timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 600 : int.Parse(UpdateInterval));
                timeline.OutlookCalendars = outlookCalendars;
                timeline.SourceAddress = "";
                timeline.UseCategories = UseCategories;

                // Events are fetched for today only, since start and end are both today's date, as
                // a live test of the settings. The factories bind each new group and activity to
                // this timeline. The fetched result is not kept; an exception makes the step fail.
                OutlookCalendarImporter.GetEvents(outlookCalendars, UseCategories, () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline), Clock.Now().Date, Clock.Now().AddDays(0).Date, globalAppSettings.GetSnapshot().GetDayStartShift());

                // The timeline is added or updated only after the fetch succeeded.
                if (State.EditedTimeline == null)
                {
                    State.AddTimeline(timeline);
                }
                else
                {
                    State.UpdateTimeline(timeline);
                }

                return true;
            }
            catch (Exception ex)
            {
                // The exception is stored for the view to show, and false keeps the wizard on this
                // page.
                Error = ex;
            }

            return false;
        }

        /// <summary>
        /// There is no further page; the wizard finishes here.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage
        {
            get { return true; }
        }
    }
}
