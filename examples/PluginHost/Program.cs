// The example that does the host's part: it builds the container with the host stand-in's
// services, runs the plug-ins' configurators, creates the [Plugin] classes, then runs one command.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

// Options are removed from this list before the command is read, so --content and --set may appear
// anywhere on the line.
var arguments = args.ToList();
// Without --content, the plug-ins' content folder is a PluginHost folder under the temp path.
var contentDir = TakeOption("--content") ?? Path.Combine(Path.GetTempPath(), "PluginHost");
var settings = new List<string>();
// TakeOption removes each pair it returns, so this loop collects every repeated --set in order.
for (string set; (set = TakeOption("--set")) != null;)
    settings.Add(set);
if (arguments.Count == 0)
{
    Console.Error.WriteLine("usage: PluginHost [--content DIR] [--set NAME=VALUE]... timelines | dayview TYPE TIMELINE.json FROM TO | activities TYPE TIMELINE.json FIRSTDAY LASTDAY | document [PROCESS TITLE [PID]]");
    return 2;
}

// Name and folder come from the plug-in assembly the host container loads.
var pluginContext = new PluginContext(HostContainer.PluginAssembly.GetName().Name, Path.GetDirectoryName(HostContainer.PluginAssembly.Location), contentDir);
var host = new HostContainer(pluginContext, settings, (type, e) => PrintError(type.Name, e));
var registry = host.Registry;
var provider = host.Provider;

switch (arguments[0])
{
    case "timelines":
        foreach (var name in registry.TimelineTypes.Keys)
            Console.WriteLine($"timeline {name}: loader {TypeName(registry.DayViewLoaders.GetValueOrDefault(name))}, fetcher {TypeName(registry.ActivityFetchers.GetValueOrDefault(name))}, wizard {(registry.WizardFactories.TryGetValue(name, out var wizard) ? wizard.Method.ReturnType.Name : "none")}");
        foreach (var sourceType in registry.SourceTypes.Values)
            Console.WriteLine($"source {sourceType.Name}: help {sourceType.HelpTopic}");
        return 0;
    case "dayview":
    {
        var timeline = LoadTimeline(arguments[1], arguments[2]);
        // The count starts at 1, and the wait below succeeds once the load callback has signalled
        // it.
        var done = new CountdownEvent(1);
        registry.DayViewLoaders[arguments[1]].BeginLoad(new Dictionary<Timeline, object> { [timeline] = null },
            DateTime.Parse(arguments[3], CultureInfo.InvariantCulture), DateTime.Parse(arguments[4], CultureInfo.InvariantCulture),
            (results, error) =>
            {
                // The callback may run more than once and from another thread; the lock keeps its
                // output and signals from interleaving.
                lock (done)
                {
                    if (error != null)
                        PrintError(arguments[1], error);
                    foreach (var activity in results?.Values.Where(r => r != null).SelectMany(r => r.Activities) ?? [])
                        PrintActivity(activity);
                    // Signal on an event that is already set throws, so a later callback only
                    // prints.
                    if (!done.IsSet)
                        done.Signal(results?.Count ?? 1);
                }
            });
        // Exits with 1 when no callback has completed within 60 seconds.
        return done.Wait(TimeSpan.FromSeconds(60)) ? 0 : 1;
    }
    case "activities":
        try
        {
            // LASTDAY is passed as Day(LASTDAY) + 1, so the range runs to the start of the
            // following day.
            foreach (var activity in registry.ActivityFetchers[arguments[1]].Enumerate(LoadTimeline(arguments[1], arguments[2]),
                         Day(arguments[3]), Day(arguments[4]) + 1, "", default))
                PrintActivity(activity);
            return 0;
        }
        catch (Exception e)
        {
            PrintError(arguments[1], e);
            return 1;
        }
    case "document":
        var retrievers = provider.GetServices<IDocumentRetreiver>()
            .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0).ToList();
        if (arguments.Count > 1)
            AskRetrievers(arguments.Skip(1).ToArray());
        else
            for (string line; (line = Console.ReadLine()) != null;)
                AskRetrievers(line.Split('\t'));
        return 0;

        // The first retriever that returns a document wins; one that throws is reported and the
        // next is tried.
        void AskRetrievers(string[] window)
        {
            // Fields are process name, title and optional PID; a missing title becomes "".
            var application = new ApplicationInfo { ProcessName = window[0], WindowTitle = window.ElementAtOrDefault(1) ?? "", ProcessId = window.Length > 2 ? int.Parse(window[2]) : null };
            foreach (var retriever in retrievers)
            {
                try
                {
                    var document = retriever.GetDocument(application);
                    if (document == null)
                        continue;
                    Console.WriteLine($"document: {document.DocumentGroupName} | {document.DocumentName} | {document.DocumentType}");
                    return;
                }
                catch (Exception e)
                {
                    PrintError(retriever.GetType().Name, e);
                }
            }
            Console.WriteLine("no document");
        }
    default:
        Console.Error.WriteLine($"unknown command {arguments[0]}");
        return 2;
}

// Takes the first occurrence only; a name with no value after it gives null and stays in the list.
string TakeOption(string name)
{
    var index = arguments.IndexOf(name);
    if (index < 0 || index + 1 >= arguments.Count)
        return null;
    var value = arguments[index + 1];
    arguments.RemoveRange(index, 2);
    return value;
}

// Whole days since 0001-01-01, with the time of day dropped: "0001-01-02 18:00" gives 1.
static int Day(string date) => (int)(DateTime.Parse(date, CultureInfo.InvariantCulture).Ticks / TimeSpan.TicksPerDay);

static string TypeName(object value) => value?.GetType().Name ?? "none";

// Creates the timeline through the registered factory and sets its own fields and Properties from the file.
Timeline LoadTimeline(string type, string path)
{
    var timeline = registry.TimelineFactories[type]();
    foreach (var field in JsonDocument.Parse(File.ReadAllText(path)).RootElement.EnumerateObject())
    {
        if (field.Name == "Properties")
            foreach (var property in field.Value.EnumerateObject())
                timeline.Properties[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value.Clone();
        else
            timeline.GetType().GetProperty(field.Name)?.SetValue(timeline, field.Value.Deserialize(timeline.GetType().GetProperty(field.Name).PropertyType));
    }
    return timeline;
}

static void PrintActivity(Finkit.ManicTime.Plugins.Activities.Activity activity) =>
    Console.WriteLine($"{activity.StartTime:yyyy-MM-dd HH:mm} - {activity.EndTime:yyyy-MM-dd HH:mm} | {activity.DisplayName} | {activity.Group?.DisplayName} #{activity.Group?.Color:X8}{(activity.IsActive ? "" : " | inactive")}");

static void PrintError(string who, Exception error)
{
    // Unwraps nested wrapper exceptions so the root cause's type and message are printed.
    while (error is AggregateException { InnerException: not null } || error is TargetInvocationException { InnerException: not null })
        error = error.InnerException;
    Console.WriteLine($"error: {who}: {error.GetType().Name}: {error.Message}");
}
