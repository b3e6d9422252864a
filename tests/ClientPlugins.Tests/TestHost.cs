using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Tests;

/// <summary>
/// Starts the plug-ins through the example's HostContainer, in folders of their own.
/// </summary>
public static class TestHost
{
    public static HostContainer Start(string contentDir, string assemblyDir = null, params string[] settings) =>
        new(new PluginContext("tests", assemblyDir ?? contentDir, contentDir), settings);

    public static string NewFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "ClientPluginsTests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
