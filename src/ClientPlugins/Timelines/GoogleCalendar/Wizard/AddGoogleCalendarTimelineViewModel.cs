/*
 * Runs one wizard page that connects to Google Calendar and lets the user choose which calendars a
 * new or existing timeline shows. For a new timeline, the Authorize command fetches credentials
 * under a random token made for each instance, then loads the calendar list under that same token.
 * For an existing timeline, the list loads when the view loads, using the timeline's key, and its
 * saved calendars are pre-checked. When the wizard advances, HandleConnectionIssues runs on the UI
 * dispatcher and builds or updates the timeline in the shared wizard state. Failures from every
 * step go into Error, which displays them.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
	public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
	{
		private readonly ITimelineFactory _timelineFactory;
		private readonly GoogleCalendarService _googleCalendarService;
		/// <summary>
		/// The same string is passed to GetCredentialsAsync and GetCalendarList and becomes a new
		/// timeline's TimelineKey.
		/// </summary>
		private readonly string _tempUniqueToken = Guid.NewGuid().ToString();
		/// <summary>
		/// Set only while Authorize is awaiting credentials and reset to null afterwards; OnCancel
		/// checks it to see whether anything can be cancelled.
		/// </summary>
		private CancellationTokenSource _CancellationTokenSource;
		private DelegateCommand _AuthorizeCommand;
		public DelegateCommand AuthorizeCommand
		{
			get
			{
				return _AuthorizeCommand;
			}
			private set
			{
				_AuthorizeCommand = value;
			}
		}
		private string _Title;
		public string Title
		{
			get
			{
				return _Title;
			}
			set
			{
				if (_Title == value)
				{
					return;
				}
				_Title = value;
				OnPropertyChanged("Title");
			}
		}
		private bool _ConnectionStatusVisible;
		public bool ConnectionStatusVisible
		{
			get
			{
				return _ConnectionStatusVisible;
			}
			set
			{
				if (_ConnectionStatusVisible != value)
				{
					_ConnectionStatusVisible = value;
					OnPropertyChanged("ConnectionStatusVisible");
					// Properties that depend on this flag are raised too, so their bindings read
					// them again.
					OnPropertyChanged("IsStateCompleted");
					OnPropertyChanged("ConnectionSuccessful");
				}
			}
		}
		private Exception _Error;
		public Exception Error
		{
			get
			{
				return _Error;
			}
			set
			{
				if (_Error == value)
				{
					return;
				}
				_Error = value;
				// Every new error is shown to the user immediately, including the "no calendar
				// selected" case; clearing the error shows nothing.
				if (_Error != null)
					ViewHelper.ShowError(WindowHost, _Error);
				OnPropertyChanged("ConnectionSuccessful");
			}
		}
		private GoogleCalendarListItem[] _CalendarList;
		public GoogleCalendarListItem[] CalendarList
		{
			get
			{
				return _CalendarList;
			}
			set
			{
				if (_CalendarList != value)
				{
					_CalendarList = value;
					OnPropertyChanged("CalendarList");
				}
			}
		}
		private bool _CalendarListVisible;
		public bool CalendarListVisible
		{
			get
			{
				return _CalendarListVisible;
			}
			set
			{
				if (_CalendarListVisible != value)
				{
					_CalendarListVisible = value;
					OnPropertyChanged("CalendarListVisible");
				}
			}
		}
		private string _ConnectionErrorHelpTopic;
		public string ConnectionErrorHelpTopic
		{
			get
			{
				return _ConnectionErrorHelpTopic;
			}
			set
			{
				if (_ConnectionErrorHelpTopic == value)
				{
					return;
				}
				_ConnectionErrorHelpTopic = value;
				OnPropertyChanged("ConnectionErrorHelpTopic");
			}
		}
		/// <summary>
		/// For a new timeline this stays false until a credential is obtained. After that, it is
		/// true exactly when no error is stored; an edited timeline with no error yields true.
		/// </summary>
		public bool ConnectionSuccessful
		{
			get
			{
				if ((State.EditedTimeline == null) && (_userCredential == null))
				{
					return false;
				}
				return Error == null;
			}
		}
		public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
		{
			_timelineFactory = timelineFactory;
			_googleCalendarService = googleCalendarService;
			Name = Translation.Current["googleCalendar"];
			Title = Translation.Current["googleCalendar"];
			HelpTopic = WebTopics.HelpAddGoogleTimeline;
			AuthorizeCommand = new DelegateCommand(Authorize);
			ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
		}
		public override async void OnViewLoaded(bool isReloaded)
		{
			base.OnViewLoaded(isReloaded);
			bool isNewTimeline = State.EditedTimeline == null;
			if (!isNewTimeline)
			{
				Title = (string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["googleCalendarTitle"] : State.EditedTimeline.DisplayName);
				try
				{
					// OnViewLoaded is async void, so failures are caught here and routed through
					// Error rather than escaping the method.
					await SetCalendarList();
				}
				catch (Exception error)
				{
					Error = error;
				}
			}
			// Authorization is enabled only for new timelines; an existing timeline reuses its
			// stored key.
			AuthorizeCommand.CanExecute = isNewTimeline;
		}
		private async void Authorize()
		{
			try
			{
				IsRefreshing = true;
				ShowCancelButton = true;
				_CancellationTokenSource = new CancellationTokenSource();
				// An earlier attempt's error is cleared, so a successful retry counts as connected.
				Error = null;
				// A cancellation from OnCancel ends silently and leaves _userCredential unchanged.
				// Any other failure discards the credential, so ConnectionSuccessful turns false.
				await CheckStatus(_CancellationTokenSource.Token);
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception ex)
			{
				_userCredential = null;
				Error = ex;
			}
			finally
			{
				ShowCancelButton = false;
				IsRefreshing = false;
				_CancellationTokenSource = null;
			}
			try
			{
				// The list is loaded even after a failed or cancelled authorization; a failure
				// here replaces any earlier error.
				await SetCalendarList();
			}
			catch (Exception error)
			{
				Error = error;
			}
			OnPropertyChanged("CalendarList");
			ConnectionStatusVisible = false;
		}
		private async Task SetCalendarList()
		{
			if (State.EditedTimeline == null)
			{
				// A new timeline has no key yet, so the token from the credential step is used.
				CalendarList = await _googleCalendarService.GetCalendarList(_tempUniqueToken);
			}
			else
			{
				GoogleCalendarTimeline googleCalendarTimeline = (GoogleCalendarTimeline)State.EditedTimeline;
				CalendarList = await _googleCalendarService.GetCalendarList(googleCalendarTimeline.TimelineKey);
				if (googleCalendarTimeline.CalendarsToShow != null)
				{
					// Items whose Id appears in the saved selection are checked. Saved ids that
					// are missing from the fetched list are dropped.
					CalendarList.Each(x =>
					{
						if (googleCalendarTimeline.CalendarsToShow.Contains(x.Id))
						{
							x.IsChecked = true;
						}
					});
				}
			}
			CalendarListVisible = true;
		}
		private UserCredential? _userCredential;
		private async Task<bool> CheckStatus(CancellationToken ct)
		{
			_userCredential = await _googleCalendarService.GetCredentialsAsync(_tempUniqueToken, ct);
			return _userCredential != null;
		}

		/// <summary>
		/// Returning false blocks navigation. This happens when a new timeline has no credential,
		/// or when nothing is checked; a null CalendarList counts as empty, sets the
		/// noCalendarSelected error and shows the status.
		/// </summary>
		private bool HandleConnectionIssues()
		{
			ConnectionStatusVisible = false;

			GoogleCalendarTimeline googleTimeline;
			if (State.EditedTimeline == null)
			{
				if (_userCredential == null)
					return false;

				// The new timeline takes the authorization token as its key, so later list fetches
				// for it use the same string.
				googleTimeline = (GoogleCalendarTimeline)_timelineFactory.Create(GoogleCalendarPlugin.TimelineTypeName, "ManicTime.GoogleCalendar.GoogleCalendarTimeline");

				googleTimeline.TimelineKey = _tempUniqueToken;
				googleTimeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
				googleTimeline.SourceAddress = "";
			}
			else
			{
				googleTimeline = (GoogleCalendarTimeline)State.EditedTimeline;
			}

			googleTimeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["googleCalendarTitle"] : Title;
			googleTimeline.UpdateInterval = TimeSpan.FromMinutes(5);

			var selectedItems = (CalendarList ?? new GoogleCalendarListItem[0]).Where(x => x.IsChecked).ToArray();
			if (!selectedItems.Any())
			{
				Error = new ArgumentException("noCalendarSelected");
				ConnectionStatusVisible = true;
				return false;
			}
			googleTimeline.CalendarsToShow = selectedItems.Select(x => x.Id).ToArray();

			// The same object is added for a new timeline or updated for an edited one.
			if (State.EditedTimeline == null)
				State.AddTimeline(googleTimeline);
			else
				State.UpdateTimeline(googleTimeline);

			return true;
		}

		public override async Task<bool> CanMoveToNextPage()
		{
			// Work is started on the task pool and then marshalled back to the UI dispatcher,
			// because HandleConnectionIssues changes bound properties and may show an error
			// dialog.
			return await Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke<bool>(HandleConnectionIssues));
		}

		public override WizardModel<TimelineEditorWizardState>? GetNextPage()
		{
			// there is no next page
			return null;
		}
		public override bool IsLastPage => true;

		protected override void OnCancel()
		{
			// If anything is cancellable, cancel it
			if (_CancellationTokenSource != null)
			{
				// Cancelling aborts the running authorization and closes the wizard. When no
				// authorization is running, nothing happens here.
				_CancellationTokenSource.Cancel();
				_CancellationTokenSource.Dispose();
				OnCloseRequested(MessageButtons.Cancel);
			}
		}
	}
}
