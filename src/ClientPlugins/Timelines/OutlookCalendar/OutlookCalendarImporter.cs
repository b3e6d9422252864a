/*
 * Reads appointments from Outlook through late-bound COM calls, turns them into Activity objects,
 * and lists the calendar folders that can be chosen for import. GetEvents attaches to Outlook and
 * loads its categories into an OutlookGroups list. For each configured calendar it restricts the
 * items to those overlapping the from–to range, clips each one to that range and assigns a group
 * by first category or by subject. GetAllCalendarFolders walks the folder tree recursively through
 * GetAllFolders and builds dotted path names. COM objects are released with
 * Marshal.ReleaseComObject once used, and the application object is released in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.OutlookCalendar;

public static class OutlookCalendarImporter
{
	private const int OlFolderCalendar = 9;

	/// <summary>
	/// Uses reflection InvokeMember on the COM object's runtime type, so no Outlook interop types
	/// are needed; the flags choose a property get, a property set or a method call.
	/// </summary>
	private static object InvokeOutlookPropertyOrMethod(object comObj, string name, BindingFlags flags, params object[] parameters)
	{
		return comObj.GetType().InvokeMember(name, flags, null, comObj, parameters);
	}

	/// <summary>
	/// Produces one activity per qualifying appointment across all given calendars; dayStartShift
	/// only affects the all-day test.
	/// </summary>
	public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
	{
		object outlookApp = null;
		try
		{
			try
			{
				try
				{
					outlookApp = MarshalEx.GetActiveObject("Outlook.Application");
				}
				catch (FileNotFoundException fileNotFoundException)
				{
					// A FileNotFoundException with this message is logged and the lookup is
					// retried once, while any other message is rethrown; a COMException from
					// either attempt reaches the outer catch.
					if (!fileNotFoundException.Message.Contains("Cannot locate COM object with class ID"))
					{
						throw;
					}
					ApplicationLog.WriteError(fileNotFoundException);
					outlookApp = MarshalEx.GetActiveObject("Outlook.Application");
				}
			}
			catch (COMException ex)
			{
				ApplicationLog.WriteError(ex);
				// No running instance was obtained, so a new Outlook application is created from
				// its ProgID.
				outlookApp = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
			}
			object session = InvokeOutlookPropertyOrMethod(outlookApp, "Session", BindingFlags.GetProperty);
			List<Activity> activities = new List<Activity>();
			OutlookGroups outlookGroups = new OutlookGroups();
			// session serves GetFolderFromID, while this MAPI namespace serves the default folder
			// and the category list.
			object mapiNamespace = InvokeOutlookPropertyOrMethod(outlookApp, "GetNamespace", BindingFlags.InvokeMethod, new object[] { "MAPI" });
			// A COMException while reading categories is swallowed, leaving no category groups, so
			// every appointment falls back to its calendar group.
			try
			{
				System.Collections.IEnumerable outlookCategories = (System.Collections.IEnumerable)InvokeOutlookPropertyOrMethod(mapiNamespace, "Categories", BindingFlags.GetProperty);
				System.Collections.IEnumerator enumerator = outlookCategories.GetEnumerator();
				try
				{
					while (enumerator.MoveNext())
					{
						object category = enumerator.Current;
						Group group = getNewGroup();
						group.DisplayName = InvokeOutlookPropertyOrMethod(category, "Name", BindingFlags.GetProperty).ToString();
						group.DisplayKey = group.DisplayName;
						group.Color = OutlookGroups.MapOutlookColorToColor((int)InvokeOutlookPropertyOrMethod(category, "Color", BindingFlags.GetProperty));
						group.SourceId = group.DisplayName;
						outlookGroups.Add(group);
					}
				}
				finally
				{
					if (enumerator is IDisposable disposable)
					{
						disposable.Dispose();
					}
				}
				Marshal.ReleaseComObject(outlookCategories);
			}
			catch (COMException)
			{
			}
			// An appointment overlaps when it starts no later than to and ends no earlier than
			// from, e.g. 08:00–10:00 passes for 09:00–17:00 (08:00 <= 17:00, 10:00 >= 09:00).
			string filter = "[Start] <= '" + to.ToString(DateTimeHelper.DateTimeFormatString) + "' AND [End] >= '" + from.ToString(DateTimeHelper.DateTimeFormatString) + "'";
			using (List<OutlookCalendar>.Enumerator calendarEnumerator = outlookCalendars.GetEnumerator())
			{
				while (calendarEnumerator.MoveNext())
				{
					OutlookCalendar calendar = calendarEnumerator.Current;
					object calendarFolder;
					// A null id selects the default calendar, and the group's SourceId is then
					// null too.
					if (calendar.OutlookCalendarId == null)
					{
						calendarFolder = InvokeOutlookPropertyOrMethod(mapiNamespace, "GetDefaultFolder", BindingFlags.InvokeMethod, new object[] { OlFolderCalendar });
					}
					else
					{
						calendarFolder = InvokeOutlookPropertyOrMethod(session, "GetFolderFromID", BindingFlags.InvokeMethod, new object[] { calendar.OutlookCalendarId });
					}
					object items = InvokeOutlookPropertyOrMethod(calendarFolder, "Items", BindingFlags.InvokeMethod, null);
					Group calendarGroup = getNewGroup();
					calendarGroup.DisplayName = calendar.Name;
					calendarGroup.DisplayKey = calendarGroup.DisplayName;
					calendarGroup.SourceId = calendar.OutlookCalendarId;
					calendarGroup.Color = calendar.Color;
					// Replaces the previous calendar's default group, so uncategorised
					// appointments land in this calendar's group.
					outlookGroups.SetDefaultGroup(calendarGroup);
					// Sorting by [Start] comes before IncludeRecurrences so that recurring
					// appointments are expanded into occurrences, which Restrict then filters.
					InvokeOutlookPropertyOrMethod(items, "Sort", BindingFlags.InvokeMethod, new object[] { "[Start]", false });
					InvokeOutlookPropertyOrMethod(items, "IncludeRecurrences", BindingFlags.SetProperty, new object[] { true });
					object restrictedItems = InvokeOutlookPropertyOrMethod(items, "Restrict", BindingFlags.InvokeMethod, new object[] { filter });
					// Find returns the first match and FindNext walks the rest until it returns
					// null.
					object appointment = InvokeOutlookPropertyOrMethod(restrictedItems, "Find", BindingFlags.InvokeMethod, new object[] { filter });
					// Created per calendar, so one subject in two calendars yields two separate
					// groups.
					Dictionary<string, Group> subjectGroups = new Dictionary<string, Group>();
					while (appointment != null)
					{
						DateTime start = (DateTime)InvokeOutlookPropertyOrMethod(appointment, "Start", BindingFlags.GetProperty, null);
						DateTime end = (DateTime)InvokeOutlookPropertyOrMethod(appointment, "End", BindingFlags.GetProperty, null);
						bool isAllDayEvent = (bool)InvokeOutlookPropertyOrMethod(appointment, "AllDayEvent", BindingFlags.GetProperty, null);
						// Timed appointments are checked again and must have positive length;
						// all-day ones pass when their converted start is not after from's shifted
						// start date.
						if ((!isAllDayEvent && start <= to && end >= from && start < end)
							|| (isAllDayEvent && DateTimeHelper.FromUnshiftedDateTime(start) <= from.AsStartDate(dayStartShift)))
						{
							string subject = InvokeOutlookPropertyOrMethod(appointment, "Subject", BindingFlags.GetProperty, null).ToString();
							string location = InvokeOutlookPropertyOrMethod(appointment, "Location", BindingFlags.GetProperty, null).ToString();
							string entryId = InvokeOutlookPropertyOrMethod(appointment, "EntryID", BindingFlags.GetProperty, null).ToString();
							string body = InvokeOutlookPropertyOrMethod(appointment, "Body", BindingFlags.GetProperty, null).ToString();
							Activity activity = getNewActivity();
							activity.SourceId = entryId;
							activity.DisplayName = subject + (string.IsNullOrEmpty(location) ? "" : (", " + location));
							string categories = InvokeOutlookPropertyOrMethod(appointment, "Categories", BindingFlags.GetProperty, null).ToString();
							if (useCategories)
							{
								activity.Group = outlookGroups.GetGroup(categories);
							}
							else
							{
								string groupName = subject;
								// Keys are lower-cased, so "Standup" and "standup" share one group
								// named with the first spelling seen.
								if (!subjectGroups.ContainsKey(groupName.ToLower()))
								{
									Group subjectGroup = getNewGroup();
									subjectGroup.DisplayName = groupName;
									subjectGroup.DisplayKey = subjectGroup.DisplayName;
									subjectGroup.Color = RandomColorGenerator.GetRandomColor(groupName);
									subjectGroup.SourceId = groupName;
									subjectGroups.Add(groupName.ToLower(), subjectGroup);
								}
								activity.Group = subjectGroups[groupName.ToLower()];
							}
							string pluginDescription;
							// Location "Room 4" with body "Agenda" gives "Location: Room 4", a
							// newline, then "Agenda"; a body alone gives the body, and neither
							// gives an empty string.
							if (!string.IsNullOrEmpty(location) || !string.IsNullOrEmpty(body))
							{
								if (!string.IsNullOrEmpty(location))
								{
									pluginDescription = !string.IsNullOrEmpty(body) ? "Location: " + location + Environment.NewLine + body : "Location: " + location;
								}
								else
								{
									pluginDescription = body;
								}
							}
							else
							{
								pluginDescription = "";
							}
							activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(pluginDescription);
							activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(pluginDescription);
							// All-day events cover the whole requested range and are marked
							// inactive.
							if (isAllDayEvent)
							{
								activity.StartTime = from;
								activity.EndTime = to;
								activity.IsActive = false;
							}
							else
							{
								// Clipped to the range: 08:00–10:00 with from 09:00 and to 17:00
								// becomes 09:00–10:00.
								activity.StartTime = ((from > start) ? from : start);
								activity.EndTime = ((to < end) ? to : end);
							}
							activities.Add(activity);
						}
						Marshal.ReleaseComObject(appointment);
						appointment = InvokeOutlookPropertyOrMethod(restrictedItems, "FindNext", BindingFlags.InvokeMethod, null);
					}
					Marshal.ReleaseComObject(restrictedItems);
					Marshal.ReleaseComObject(items);
					Marshal.ReleaseComObject(calendarFolder);
				}
			}
			Marshal.ReleaseComObject(mapiNamespace);
			Marshal.ReleaseComObject(session);
			return activities.ToArray();
		}
		finally
		{
			if (outlookApp != null)
			{
				Marshal.ReleaseComObject(outlookApp);
			}
		}
	}

	/// <summary>
	/// Obtains Outlook only through Activator.CreateInstance, without trying GetActiveObject, and
	/// returns each calendar folder's dotted path and EntryID.
	/// </summary>
	public static List<OutlookCalendarFolder> GetAllCalendarFolders()
	{
		object outlookApp = null;
		try
		{
			Type typeFromProgID = Type.GetTypeFromProgID("Outlook.Application");
			if (typeFromProgID == null)
			{
				throw new InvalidOperationException("Type from progID 'Outlook.Application' returned null");
			}
			outlookApp = Activator.CreateInstance(typeFromProgID);
			object session = InvokeOutlookPropertyOrMethod(outlookApp, "Session", BindingFlags.GetProperty);
			object folders = InvokeOutlookPropertyOrMethod(session, "Folders", BindingFlags.GetProperty);
			List<OutlookCalendarFolder> outlookCalendars = new List<OutlookCalendarFolder>();
			GetAllFolders(outlookCalendars, "", folders, 0);
			Marshal.ReleaseComObject(session);
			Marshal.ReleaseComObject(folders);
			return outlookCalendars;
		}
		finally
		{
			if (outlookApp != null)
			{
				Marshal.ReleaseComObject(outlookApp);
			}
		}
	}

	/// <summary>
	/// Walks one Folders collection with GetFirst/GetNext, where fromDepth is 0 at the top level.
	/// Folders whose DefaultItemType is 1 are listed. Recursion goes below those folders and below
	/// any folder at depth 0 or 1, so deeper folders of other types are not searched.
	/// </summary>
	private static void GetAllFolders(List<OutlookCalendarFolder> outlookCalendars, string previousNamespace, object folders, int fromDepth)
	{
		object folder = InvokeOutlookPropertyOrMethod(folders, "GetFirst", BindingFlags.InvokeMethod, null);
		while (folder != null)
		{
			try
			{
				int itemType = (int)InvokeOutlookPropertyOrMethod(folder, "DefaultItemType", BindingFlags.GetProperty);
				object name = InvokeOutlookPropertyOrMethod(folder, "Name", BindingFlags.GetProperty);
				if (itemType == 1)
				{
					object entryId = InvokeOutlookPropertyOrMethod(folder, "EntryID", BindingFlags.GetProperty);
					// A parent path "Mailbox" and a folder "Calendar" give "Mailbox.Calendar".
					outlookCalendars.Add(new OutlookCalendarFolder
					{
						Name = (string.IsNullOrEmpty(previousNamespace) ? name.ToString() : (previousNamespace + "." + name)),
						Id = entryId.ToString()
					});
				}
				object subFolders = InvokeOutlookPropertyOrMethod(folder, "Folders", BindingFlags.GetProperty);
				if (itemType == 1 || fromDepth <= 1)
				{
					GetAllFolders(outlookCalendars, string.IsNullOrEmpty(previousNamespace) ? name.ToString() : (previousNamespace + "." + name), subFolders, fromDepth + 1);
				}
				Marshal.ReleaseComObject(subFolders);
			}
			catch (Exception exception)
			{
				ApplicationLog.WriteError(exception);
			}
			finally
			{
				Marshal.ReleaseComObject(folder);
				folder = InvokeOutlookPropertyOrMethod(folders, "GetNext", BindingFlags.InvokeMethod, null);
			}
		}
	}
}
