using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// Holds the document of the last window (process and window title), and counts how often the
    /// jump lists missed that window's file.
    /// </summary>
    public class RecentFileCache
    {
        private const int JumpListFileRetryLimit = 3;

        private ApplicationInfo cachedApplication;
        private DocumentInfo cachedDocument;
        private ApplicationInfo countedApplication;
        private int jumpListFileRetries;

        public DocumentInfo GetOrClearFromCache(ApplicationInfo application)
        {
            if (cachedDocument != null && IsSameWindow(cachedApplication, application))
                return cachedDocument;

            cachedApplication = null;
            cachedDocument = null;
            if (!IsSameWindow(countedApplication, application))
            {
                countedApplication = application;
                jumpListFileRetries = 0;
            }
            return null;
        }

        public void Cache(ApplicationInfo application, DocumentInfo documentInfo)
        {
            cachedApplication = application;
            cachedDocument = documentInfo;
        }

        /// <summary>
        /// Counts one more miss when asked to, and tells whether the misses for the window are past
        /// the limit.
        /// </summary>
        public bool CheckJumpListFileRetryExceeded(bool countMiss)
        {
            if (countMiss)
                jumpListFileRetries++;
            return jumpListFileRetries > JumpListFileRetryLimit;
        }

        private static bool IsSameWindow(ApplicationInfo first, ApplicationInfo second) =>
            first != null && second != null
            && first.ProcessName == second.ProcessName
            && first.ProcessId == second.ProcessId
            && first.WindowTitle == second.WindowTitle;
    }
}
