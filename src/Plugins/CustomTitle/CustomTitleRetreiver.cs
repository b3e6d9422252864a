/*
 * Derives a document group name and a document name from a window title, using tab-separated rules
 * read from a local and a common rules file and matched on process name. GetDocument holds one
 * lock while it loads the rules lazily (local first, then common), checks its own per-application
 * cache, and then tries each rule for the process in file order. The first rule that yields a
 * non-empty group name wins and may have its name replaced by a recent file path from the jump
 * list. A watcher on the local file clears the loaded rules, so the next call re-reads both files.
 */
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using JumpList;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// Results are kept in this class's own RecentFileCache, which GetDocument checks before
    /// running any rule.
    /// </summary>
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.NoCaching, CallOrder = 11)]
    public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
    {
        readonly string commonRulesDir;
        readonly string localRulesDir;
        readonly object syncLock = new object();
        /// <summary>
        /// Asked for a recent file path only when its IsEnabled is true; otherwise names come from
        /// the title alone.
        /// </summary>
        readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
        readonly RecentFileCache cache;
        CustomTitleFileWatcher fileWatcher;
        /// <summary>
        /// Stays null until the first read of LocalRulesFilePath, and that first read also starts
        /// the file watcher.
        /// </summary>
        string localRulesFilePath;
        string commonRulesFilePath;
        /// <summary>
        /// Null means not loaded yet, or cleared by a change to the local file; both cases make
        /// CurrentLoadedRules read the files again.
        /// </summary>
        LoadedRules[] loadedRules;

        private string LocalRulesFilePath
        {
            get
            {
                if (this.localRulesFilePath == null)
                {
                    // The path must be stored before StartFileWatcher runs, because that method
                    // reads this property again; with the field still null, the call would
                    // recurse.
                    this.localRulesFilePath = this.GetLocalRulesFilePath();
                    this.StartFileWatcher();
                }
                return this.localRulesFilePath;
            }
        }

        private string CommonRulesFilePath => this.commonRulesFilePath ?? (this.commonRulesFilePath = this.GetCommonRulesFilePath());

        /// <summary>
        /// Union compares by reference because LoadedRules does not override equality, so identical
        /// lines in both files are both kept, and local rules come first. An empty array from a
        /// failed load is stored too, so it is not retried until the watcher fires.
        /// </summary>
        private LoadedRules[] CurrentLoadedRules => this.loadedRules ?? (this.loadedRules = LoadRules(this.LocalRulesFilePath).Union(LoadRules(this.CommonRulesFilePath)).ToArray());

        public string GetCommonRulesFilePath()
        {
            return Path.Combine(this.commonRulesDir, "PluginData\\welmevik\\CustomTitle\\CustomTitle.txt");
        }

        public string GetLocalRulesFilePath()
        {
            return Path.Combine(this.localRulesDir, "CustomTitle.txt");
        }

        public CustomTitleRetreiver(string commonRulesDir, string localRulesDir, JumpListRecentFileRetriever jumpListRecentFileRetriever)
        {
            this.commonRulesDir = commonRulesDir;
            this.cache = new RecentFileCache();
            this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            this.localRulesDir = localRulesDir;
        }

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            lock (this.syncLock)
            {
                if (this.CurrentLoadedRules == null)
                    return null;
                DocumentInfo fromCacheOrClear = this.cache.GetOrClearFromCache(application);
                if (fromCacheOrClear != null)
                    return fromCacheOrClear;
                // Rules are tried in order, and a rule that is skipped or gives an empty group
                // name lets the next rule for the same process be tried.
                using (IEnumerator<LoadedRules> enumerator = this.CurrentLoadedRules.Where(r => string.Equals(application.ProcessName, r.ApplicationName, StringComparison.OrdinalIgnoreCase)).GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        LoadedRules current = enumerator.Current;
                        string groupName = "";
                        // With a replacement, the group name is the whole title rewritten by the
                        // replacement. A rule whose regex does not match is skipped.
                        if (current.GroupReplacement != null)
                        {
                            string capturedText;
                            if (!this.CheckTitleRegexAndCaptureToVariable(application.WindowTitle, current.GroupRegex, current.GroupReplacement, out capturedText))
                                continue;
                            groupName = capturedText;
                        }
                        else
                        {
                            // Without a replacement, the first capture group that is non-empty
                            // after trimming is used. For the title " - Foo" and the pattern
                            // "^(.*) - (.*)$", group 1 is empty, so the result is "Foo". A match
                            // with no capture groups leaves the group name empty.
                            Match match = Regex.Match(application.WindowTitle, current.GroupRegex);
                            if (match.Success && match.Groups.Count >= 2)
                            {
                                for (int index = 1; index < match.Groups.Count; ++index)
                                {
                                    groupName = match.Groups[index].ToString().Trim();
                                    if (!string.IsNullOrEmpty(groupName))
                                        break;
                                }
                            }
                        }
                        string docName = "";
                        // A rule with no document regex uses the group name as the document name.
                        // A document regex that does not match and has no replacement leaves the
                        // document name empty, but the result is still returned.
                        if (current.DocumentTitleRegex != null)
                        {
                            if (current.DocumentReplacement != null)
                            {
                                string capturedText;
                                if (!this.CheckTitleRegexAndCaptureToVariable(application.WindowTitle, current.DocumentTitleRegex, current.DocumentReplacement, out capturedText))
                                    continue;
                                docName = capturedText;
                            }
                            else
                            {
                                Match match = Regex.Match(application.WindowTitle, current.DocumentTitleRegex);
                                if (match.Success && match.Groups.Count >= 2)
                                {
                                    for (int index = 1; index < match.Groups.Count; ++index)
                                    {
                                        docName = match.Groups[index].ToString().Trim();
                                        if (!string.IsNullOrEmpty(docName))
                                            break;
                                    }
                                }
                            }
                        }
                        else
                            docName = groupName;
                        // An empty group name means this rule produced nothing, so the loop goes
                        // on to the next rule.
                        if (!string.IsNullOrEmpty(groupName))
                        {
                            if (this.jumpListRecentFileRetriever.IsEnabled)
                            {
                                var (recentFilePath, isFinal) = this.jumpListRecentFileRetriever.GetRecentFilePathDocument(groupName, application.ProcessId.Value);
                                DocumentInfo documentInfo = new DocumentInfo()
                                {
                                    DocumentGroupName = groupName,
                                    DocumentName = recentFilePath ?? docName,
                                    DocumentType = "CT",
                                };
                                // A result is cached only when the retriever's answer is final. A
                                // missing path is cached too once the retry count for the jump
                                // list is used up, so the jump list is not asked again and again
                                // for a file it cannot find.
                                if (isFinal && (recentFilePath != null || this.cache.CheckJumpListFileRetryExceeded(true)))
                                    cache.Cache(application, documentInfo);

                                return documentInfo;
                            }
                            else
                            {
                                // With the jump list disabled, every result is cached at once.
                                DocumentInfo documentInfo = new DocumentInfo()
                                {
                                    DocumentGroupName = groupName,
                                    DocumentName = docName,
                                    DocumentType = "CT",
                                };
                                cache.Cache(application, documentInfo);

                                return documentInfo;
                            }
                        }
                    }
                }
                // Reached when no rule for this process name gave a non-empty group name. This
                // result is not cached.
                return null;
            }
        }

        /// <summary>
        /// Returns the whole title with each match replaced, so text outside the match stays. For
        /// "Report.docx - Word" with "^(.*) - Word$" and "$1", the result is "Report.docx". With
        /// the pattern "Word" and "X", it is "Report.docx - X". The return value is false when
        /// nothing matched.
        /// </summary>
        private bool CheckTitleRegexAndCaptureToVariable(string windowTitle, string regex, string replacement, out string capturedText)
        {
            int matchCount = 0;
            capturedText = Regex.Replace(windowTitle, regex, match =>
            {
                ++matchCount;
                return match.Result(replacement);
            });
            return matchCount > 0;
        }

        public void Dispose()
        {
            lock (this.syncLock)
                this.StopFileWatcherSafe();
        }

        private void StartFileWatcher()
        {
            try
            {
                // Stopping first means a second start never leaves two watchers subscribed.
                this.StopFileWatcherSafe();
                this.fileWatcher = new CustomTitleFileWatcher(this.LocalRulesFilePath);
                this.fileWatcher.Changed += this.FileWatcher_Changed;
                this.fileWatcher.Start();
            }
            catch (Exception ex)
            {
                // If the watcher fails to start, the error is logged and the rules still load, but
                // edits to the local file are not picked up.
                ApplicationLog.WriteError(ex);
            }
        }

        private void StopFileWatcherSafe()
        {
            if (this.fileWatcher == null)
                return;
            // The handler is unsubscribed before Stop so that a late change event cannot clear the
            // rules. Setting the field to null makes repeated calls do nothing.
            this.fileWatcher.Changed -= this.FileWatcher_Changed;
            this.fileWatcher.Stop();
            this.fileWatcher = null;
        }

        private void FileWatcher_Changed(object sender, EventArgs e)
        {
            // Taking the same lock keeps the reset from landing in the middle of a GetDocument
            // call. Only the rules are cleared; the watcher and the paths stay as they are.
            lock (this.syncLock)
                this.loadedRules = null;
        }

        /// <summary>
        /// A missing file gives an empty string and so no rules. Any read or parse exception is
        /// logged and gives an empty array.
        /// </summary>
        private static LoadedRules[] LoadRules(string path)
        {
            try
            {
                var fileContents = "";
                IOHelper.PerformIOActionWithRetry(() =>
                {
                    if (File.Exists(path))
                        fileContents = File.ReadAllText(path, Encoding.UTF8);
                });
                // Lines are split on Environment.NewLine, and blank lines are dropped. A line
                // counts as a rule only if it does not start with the comment marker and has a tab
                // after at least one character. That tab also guarantees that column 1 exists.
                return fileContents
                    .Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(rule => !rule.StartsWith(Finkit.ManicTime.Shared.DocumentBasedTracking.DocumentRetreivers.Constants.LineStartingWithTextMeaningLineIsComment)
                        && rule.IndexOfAny(new[] { '\t' }) > 0)
                    .Select(rule =>
                    {
                        // For example, "notepad\t^(.*) - Notepad$" gives the application
                        // "notepad", the group regex "^(.*) - Notepad$", and null for the other
                        // three fields.
                        string[] columns = rule.Split(new[] { '\t' }, StringSplitOptions.None);
                        LoadedRules loadedRules = new LoadedRules();
                        loadedRules.ApplicationName = columns[0].Trim();
                        loadedRules.GroupRegex = columns[1].Trim();
                        loadedRules.DocumentTitleRegex = CustomTitleRetreiver.GetSafe(columns, 2);
                        // Column 3 is the group replacement and column 4 is the document
                        // replacement.
                        loadedRules.GroupReplacement = CustomTitleRetreiver.GetSafe(columns, 3);
                        loadedRules.DocumentReplacement = CustomTitleRetreiver.GetSafe(columns, 4);

                        return loadedRules;
                    }).ToArray();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                return new LoadedRules[0];
            }
        }

        /// <summary>
        /// Returns null for an index past the end, a null element, or a value that is empty after
        /// trimming. So "app\tre\t\t$1" leaves the document regex null and sets the group
        /// replacement to "$1".
        /// </summary>
        internal static string GetSafe(string[] strParts, int index)
        {
            if (strParts.Length > index)
            {
                var text = strParts[index]?.Trim();
                if (!string.IsNullOrEmpty(text))
                    return text;
            }
            return null;
        }

        /// <summary>
        /// One parsed rule line. The application name is compared with the process name, ignoring
        /// case.
        /// </summary>
        private class LoadedRules
        {
            #pragma warning disable IDE1006 // Naming Styles
            public string ApplicationName { get; set; }
            public string GroupRegex { get; set; }
            public string DocumentTitleRegex { get; set; }
            public string DocumentReplacement { get; set; }
            public string GroupReplacement { get; set; }
            #pragma warning restore IDE1006 // Naming Styles
        }
    }
}
