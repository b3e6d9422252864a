using System;
using System.IO;
using System.Linq;
using Finkit.ManicTime.Shared.Logging;
using JumpList.Automatic;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// Finds the full path of a recently used file by its name in the user's automatic jump lists.
    /// </summary>
    public class JumpListRecentFileRetriever
    {
        private volatile bool isEnabled;

        public bool IsEnabled => isEnabled;

        public void SetIsEnabled(bool isEnabled)
        {
            this.isEnabled = isEnabled;
        }

        public static string AutomaticDestinationsFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Recent", "AutomaticDestinations");

        /// <summary>
        /// Looks through the jump lists newest first. Final is false only when the jump lists could
        /// not be read, so the caller can ask again later.
        /// </summary>
        public (string path, bool final) GetRecentFilePathDocument(string fileName, int processId)
        {
            try
            {
                var destinations = Directory.GetFiles(AutomaticDestinationsFolder, "*.automaticDestinations-ms")
                    .Select(file => new AutomaticDestinationWithTimestamp(new AutomaticDestination(file), File.GetLastWriteTimeUtc(file)))
                    .OrderByDescending(destination => destination.Timestamp)
                    .ToArray();
                foreach (var destination in destinations)
                {
                    var entry = destination.AutomaticDestination.DestListEntries
                        .OrderByDescending(e => e.LastModified)
                        .FirstOrDefault(e => string.Equals(GetFileName(e.Path), fileName, StringComparison.OrdinalIgnoreCase));
                    if (entry != null)
                        return (entry.Path, true);
                }
                return (null, true);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                return (null, false);
            }
        }

        /// <summary>
        /// Jump lists hold Windows paths, so both separators end a folder name.
        /// </summary>
        private static string GetFileName(string path) => path.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1);
    }
}
