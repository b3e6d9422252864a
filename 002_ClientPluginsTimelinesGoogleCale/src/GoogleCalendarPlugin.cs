using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Events;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Plugins.Web;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Time;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar;

/// <summary>
/// Holds the names that identify this plugin's source, timeline type and display name key.
/// </summary>
[Plugin]
public class GoogleCalendarPlugin
{
    public const string SourceTypeName = "ManicTime/GoogleCalendar";

    /// <summary>
    /// Equal to SourceTypeName, so both the source and the timeline are identified by the same
    /// string.
    /// </summary>
    public const string TimelineTypeName = "ManicTime/GoogleCalendar";

    private const string PluginNameKey = "ManicTime.Plugin.GoogleCalendar.Name";
}
