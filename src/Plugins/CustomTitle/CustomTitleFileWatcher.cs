/*
 * Watches one file path and raises Changed when that file is created, changed, deleted or renamed,
 * or when a folder rename moves the file to or from the watched path. Start replaces any existing
 * watchers with two FileSystemWatchers rooted at the folder's parent: one filtered by the file's
 * name across all subdirectories, one reporting every rename beneath the parent. lockObject guards
 * the watcher fields that Start, Stop and OnFileChanged share across watcher threads. Stop skips
 * null watchers, so it can run repeatedly or before any Start, and a failure while starting is
 * logged rather than thrown.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle
{
    public class CustomTitleFileWatcher
    {
        private readonly object lockObject = new object();

        /// <summary>
        /// The empty initial delegate keeps changed non-null, so OnChanged can invoke it without a
        /// check even when no one subscribes.
        /// </summary>
        private EventHandler changed = delegate { };

        private FileSystemWatcher fileWatcher;
        private FileSystemWatcher folderWatcher;

        private readonly string watchedFilePath;
        private readonly string watchedFileName;
        private readonly string watchedFolderPath;
        private readonly string folderParent;

        public event EventHandler Changed
        {
            add => changed += value;
            remove => changed -= value;
        }

        public CustomTitleFileWatcher(string path)
        {
            watchedFilePath = path;
            watchedFileName = Path.GetFileName(path);
            watchedFolderPath = Path.GetDirectoryName(path);
            // For C:\a\b\title.txt the folder is C:\a\b and folderParent is C:\a; watching from
            // C:\a lets renames of the b folder itself be seen.
            folderParent = Path.GetDirectoryName(watchedFolderPath);
        }

        public void Start()
        {
            lock (lockObject)
            {
                // The nested lock inside Stop is reentrant for the same thread, so this call
                // cannot deadlock.
                Stop();
                try
                {
                    // The name filter matches that file name in any subdirectory, so OnFileChanged
                    // still checks the full path.
                    fileWatcher = new FileSystemWatcher(folderParent, watchedFileName);
                    fileWatcher.Deleted += OnFileChanged;
                    fileWatcher.IncludeSubdirectories = true;
                    fileWatcher.Created += OnFileChanged;
                    fileWatcher.Changed += OnFileChanged;
                    fileWatcher.EnableRaisingEvents = true;
                    fileWatcher.Renamed += OnFileChanged;

                    folderWatcher = new FileSystemWatcher(folderParent);
                    folderWatcher.IncludeSubdirectories = true;
                    folderWatcher.EnableRaisingEvents = true;
                    folderWatcher.Renamed += OnFolderRenamed;
                }
                catch (Exception exception)
                {
                    ApplicationLog.WriteError(exception);
                }
            }
        }

        public void Stop()
        {
            lock (lockObject)
            {
                if (fileWatcher != null)
                {
                    fileWatcher.EnableRaisingEvents = false;
                    fileWatcher.Deleted -= OnFileChanged;
                    fileWatcher.Created -= OnFileChanged;
                    fileWatcher.Changed -= OnFileChanged;
                    fileWatcher.Dispose();
                    fileWatcher.Renamed -= OnFileChanged;
                    fileWatcher = null;
                }
                if (folderWatcher != null)
                {
                    folderWatcher.EnableRaisingEvents = false;
                    folderWatcher.Dispose();
                    folderWatcher.Renamed -= OnFolderRenamed;
                    folderWatcher = null;
                }
            }
        }

        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            bool isWatchedFile = false;
            lock (lockObject)
            {
                // A null fileWatcher means Stop has run, so events that arrive late are dropped.
                if (fileWatcher != null)
                {
                    if (string.Compare(e.FullPath, watchedFilePath, StringComparison.CurrentCultureIgnoreCase) == 0)
                    {
                        isWatchedFile = true;
                    }
                }
            }
            // Raised outside the lock: a handler may wait for a lock that a thread calling Stop holds.
            if (isWatchedFile)
                OnChanged();
        }

        private void OnFolderRenamed(object sender, RenamedEventArgs e)
        {
            // Fires when the watched folder is renamed elsewhere and the new folder holds the
            // file, when a folder is renamed to the watched folder path and holds the file, or
            // when the watched file itself is renamed away; paths are compared case-insensitively.
            if (
                string.Compare(e.OldFullPath, watchedFolderPath, StringComparison.CurrentCultureIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, watchedFileName)) ||
                string.Compare(e.FullPath, watchedFolderPath, StringComparison.CurrentCultureIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, watchedFileName)) ||
                string.Compare(e.OldFullPath, watchedFilePath, StringComparison.CurrentCultureIgnoreCase) == 0
            )
            {
                OnChanged();
            }
        }

        private void OnChanged()
        {
            changed(this, EventArgs.Empty);
        }
    }
}
