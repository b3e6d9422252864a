/*
 * Type names the plugin uses to register its timeline and source.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarLoaderPluginConstants
{
    public const string TimelineTypeName = "ManicTime/ExchangeCalendar";
    public const string SourceTypeName = "ManicTime/ExchangeCalendar";
}
