// Stand-in for the host desktop program's shared helpers: colours, threads, file retries, logging
// (to standard error), dates, COM access (there is no COM here) and the activity-report texts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue) => unchecked((int)0xFF000000) | (red << 16) | (green << 8) | blue;

        /// <summary>
        /// Reads "#RRGGBB" (or "#AARRGGBB") into a packed ARGB int.
        /// </summary>
        public static int ToArgb(string color)
        {
            var hex = color.TrimStart('#');
            var value = int.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return hex.Length <= 6 ? unchecked((int)0xFF000000) | value : value;
        }

        public static int ToRgb(string color) => ToArgb(color);
    }

    public static class RandomColorGenerator
    {
        /// <summary>
        /// The same text always gives the same colour.
        /// </summary>
        public static int GetRandomColor(string text)
        {
            var seed = 17;
            foreach (var character in text ?? "")
                seed = unchecked(seed * 31 + character);
            var random = new Random(seed & 0x7fffffff);
            return ColorHelper.RgbValuesToColor(random.Next(256), random.Next(256), random.Next(256));
        }
    }

    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }

    public static class IOHelper
    {
        public static void PerformIOActionWithRetry(Action action, int retries = 3)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < retries)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset time) => time.ToString("o", CultureInfo.InvariantCulture);
    }

    public static class CollectionExtensions
    {
        public static bool IsNullOrEmpty<T>(this ICollection<T> collection) => collection == null || collection.Count == 0;

        public static bool IsNullOrEmpty(this string text) => string.IsNullOrEmpty(text);

        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }

        public static bool EqualsIgnoringCase(this string text, string other) => string.Equals(text, other, StringComparison.OrdinalIgnoreCase);
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) => Console.Error.WriteLine($"log: {exception.GetType().Name}: {exception.Message}");

        public static void WriteInfo(string format, params object[] args) => Console.Error.WriteLine("info: " + string.Format(format, args));
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class ActivityReportActivityDisplayExtensions
    {
        public static string GetPluginDetailsDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) ? displayName : displayName + Environment.NewLine + description;

        public static string GetPluginTooltipDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) ? displayName : displayName + " - " + description;
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        /// <summary>
        /// This stub always throws a COMException, unlike a real GetActiveObject, which returns the
        /// running object registered under progId when one exists.
        /// </summary>
        public static object GetActiveObject(string progId) =>
            throw new COMException($"Operation unavailable: no running object '{progId}' (there is no COM here).", unchecked((int)0x800401E3));
    }

    /// <summary>
    /// Its members are named only in the hidden string table of the callers.
    /// </summary>
    public static class ReflectionDynamicWrapperExtension
    {
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>
    /// The host's password protection. This stand-in's protection is plain Base64 of the UTF-8
    /// text: reversible, and no protection at all.
    /// </summary>
    public interface IPE
    {
        string Decrypt(string encryptedPassword);
    }

    public class PlainPE : IPE
    {
        public string Decrypt(string encryptedPassword) => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encryptedPassword));
    }
}
