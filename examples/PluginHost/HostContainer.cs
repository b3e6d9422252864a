using System.Reflection;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Joins the plug-ins as the host does: the host stand-in's services, every service configurator
/// (with the plug-in context where it takes one), a Func for every registered service, then every
/// [Plugin] class. The example and the tests both start the plug-ins through it.
/// </summary>
public sealed class HostContainer
{
    public static readonly Assembly PluginAssembly = typeof(Plugins.Visio.VisioRetriever).Assembly;

    public TimelineRegistry Registry { get; } = new();
    public GlobalAppSettings Settings { get; }
    public IServiceProvider Provider { get; }

    /// <param name="onPluginError">told of a [Plugin] class that fails to start; without it the failure is thrown</param>
    public HostContainer(PluginContext pluginContext, IEnumerable<string> settings, Action<Type, Exception> onPluginError = null)
    {
        Settings = new GlobalAppSettings(pluginContext.ContentDir);
        foreach (var setting in settings)
            Settings.Set(setting[..setting.IndexOf('=')], setting[(setting.IndexOf('=') + 1)..]);
        var services = new ServiceCollection()
            .AddSingleton(Settings).AddSingleton(pluginContext).AddSingleton<ITranslator, Translator>()
            .AddSingleton<ITimelineTypeRegistry>(Registry).AddSingleton<ISourceTypeRegistry>(Registry)
            .AddSingleton<ITimelineFactory>(Registry).AddSingleton<ITimelineEntityFactory>(Registry)
            .AddSingleton<TimelinesMessageClient>().AddSingleton<IPE, PlainPE>();
        var types = LoadableTypes();
        foreach (var type in types.Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
        {
            var configurator = type.GetConstructor([typeof(PluginContext)]) != null
                ? Activator.CreateInstance(type, pluginContext) : Activator.CreateInstance(type);
            ((IServiceConfigurator)configurator).ConfigureServices(services);
        }
        var makeFunc = typeof(HostContainer).GetMethod(nameof(MakeFunc), BindingFlags.NonPublic | BindingFlags.Static);
        foreach (var serviceType in services.Select(d => d.ServiceType).Where(t => !t.IsGenericTypeDefinition).Distinct().ToList())
            services.AddSingleton(typeof(Func<>).MakeGenericType(serviceType), sp => makeFunc.MakeGenericMethod(serviceType).Invoke(null, [sp]));
        Provider = services.BuildServiceProvider();
        foreach (var type in types.Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
        {
            try { ActivatorUtilities.CreateInstance(Provider, type); }
            catch (Exception e) when (onPluginError != null) { onPluginError(type, e); }
        }
    }

    private static Func<T> MakeFunc<T>(IServiceProvider provider) => () => provider.GetRequiredService<T>();

    // WPF types (the wizard views) cannot load here; the rest can.
    private static Type[] LoadableTypes()
    {
        try { return PluginAssembly.GetTypes(); }
        catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
    }
}
