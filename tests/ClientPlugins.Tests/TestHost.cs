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

namespace ClientPlugins.Tests;

/// <summary>
/// Joins the plug-ins as the example host does: host services, every configurator, a Func for every
/// registered service, then every [Plugin] class.
/// </summary>
public sealed class TestHost
{
    public TimelineRegistry Registry { get; } = new();
    public GlobalAppSettings Settings { get; }
    public IServiceProvider Provider { get; }
    public List<object> Plugins { get; } = new();

    public TestHost(string contentDir, string assemblyDir = null, params string[] settings)
    {
        var assembly = typeof(Plugins.CustomTitle.CustomTitlePlugin).Assembly;
        Settings = new GlobalAppSettings(contentDir);
        foreach (var setting in settings)
            Settings.Set(setting.Split('=')[0], setting.Split('=')[1]);
        var context = new PluginContext("tests", assemblyDir ?? contentDir, contentDir);
        var services = new ServiceCollection()
            .AddSingleton(Settings).AddSingleton(context).AddSingleton<ITranslator, Translator>()
            .AddSingleton<ITimelineTypeRegistry>(Registry).AddSingleton<ISourceTypeRegistry>(Registry)
            .AddSingleton<ITimelineFactory>(Registry).AddSingleton<ITimelineEntityFactory>(Registry)
            .AddSingleton<TimelinesMessageClient>().AddSingleton<IPE, PlainPE>();
        var types = LoadableTypes(assembly);
        foreach (var type in types.Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t)))
            ((IServiceConfigurator)(type.GetConstructor([typeof(PluginContext)]) != null ? Activator.CreateInstance(type, context) : Activator.CreateInstance(type))).ConfigureServices(services);
        var makeFunc = typeof(TestHost).GetMethod(nameof(MakeFunc), BindingFlags.NonPublic | BindingFlags.Static);
        foreach (var serviceType in services.Select(d => d.ServiceType).Distinct().ToList())
            services.AddSingleton(typeof(Func<>).MakeGenericType(serviceType), sp => makeFunc.MakeGenericMethod(serviceType).Invoke(null, [sp]));
        Provider = services.BuildServiceProvider();
        foreach (var type in types.Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
            Plugins.Add(ActivatorUtilities.CreateInstance(Provider, type));
    }

    private static Type[] LoadableTypes(Assembly assembly)
    {
        try { return assembly.GetTypes(); }
        catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
    }

    private static Func<T> MakeFunc<T>(IServiceProvider provider) => () => provider.GetRequiredService<T>();

    public static string NewFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "ClientPluginsTests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
