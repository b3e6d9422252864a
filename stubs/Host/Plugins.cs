// Stand-in for the host desktop program's plug-in surface: the [Plugin] marker, service
// configurators, the plug-in context, translations (no translations ship: a key gives itself back)
// and the help topics.
using System;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginContext
    {
        public PluginContext(string spec, string assemblyDir, string contentDir)
        {
            Spec = spec;
            AssemblyDir = assemblyDir;
            ContentDir = contentDir;
        }

        public string Spec { get; }
        public string AssemblyDir { get; }
        public string ContentDir { get; }
    }
}

namespace Finkit.ManicTime.Common
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    public class Translator : ITranslator
    {
        public string GetTranslation(string key) => key;
    }

    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
        public const string HelpAddOutlookTimeline = "help/add-outlook-timeline";
        public const string AuthenticationIssues = "help/authentication-issues";
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    public class Translation
    {
        public static Translation Current { get; } = new Translation();

        public string this[string key] => key;
    }
}
