using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Finkit.ManicTime.Shared.Helpers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System;
namespace Plugins.FileExplorer;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.KeepForFileOpenedDocument)]
public class FileExplorerRetriever : DocumentRetreiverBase
{
    private const uint RpcServerCallRetryLater = 0x8001010A;

    private readonly Dictionary<string, DocumentInfo> _lastKnownDocuments = new();

    protected override bool CheckForProcess(ApplicationInfo application)
    {
        return string.Equals(application.ProcessName, "Explorer",
            StringComparison.OrdinalIgnoreCase);
    }

    protected override DocumentInfo? GetDocumentInfo(ApplicationInfo application)
    {
        string fileName = default !;
        dynamic? shell = null;
        try
        {
            // Returns null when the Shell.Application ProgID is not registered.
            var type = Type.GetTypeFromProgID("Shell.Application");
            if (type is null)
            {
                return null;
            }

            shell = Activator.CreateInstance(type);
            if (shell == null)
            {
                return null;
            }

            var windows = shell.Windows();

            // The shell collection is indexed from zero. Only windows with the tracked handle,
            // ToolBar3 set, a FullName file named explorer.exe and a non-empty location are kept.
            var windowInformations = Enumerable.Range(0, (int)windows.Count)
                .Select(i =>
                {
                    var window = windows.Item(i);
                    return new
                    {
                        FullPath = (string)window.FullName,
                        LocationUrl = (string)window.LocationURL,
                        HWND = (IntPtr)window.HWND,
                        ToolBar3 = (bool)window.ToolBar3,
                        WindowName = System.IO.Path.GetFileName((string)window.FullName)
                    };
                })
                .Where(window => window.HWND == application.WindowHandle && window.ToolBar3 &&
                                 window.WindowName.EqualsIgnoringCase("explorer.exe")
                                 && !string.IsNullOrEmpty(window.LocationUrl))
                .ToArray();

            // new Uri throws on a malformed LocationURL. The exception leaves the method, but the
            // finally block still releases the shell.
            var documents =
                windowInformations.Select(window =>
                    new { FullPath = window.FullPath, Path = $"{new Uri(window.LocationUrl).LocalPath}" })
                    .ToArray();
            if (documents.Length == 1)
            {
                fileName = documents.Single().Path;
            }
            else if (documents.Length > 1)
            {
                // Several shell windows can share this handle, so an absolute URI in the window
                // title is taken as the deciding path.
                if (Uri.TryCreate(application.WindowTitle, UriKind.Absolute, out var uri))
                {
                    fileName = uri.LocalPath;
                }
                else
                {
                    // The title is compared with each window's folder name, and duplicates of one
                    // folder collapse into one entry. If zero or several distinct paths remain,
                    // the raw window title becomes the document name.
                    var uniqueDocuments = documents.Where(d => TitleEquals(System.IO.Path.GetFileName(d.Path)))
                        .DistinctBy(d => d.Path)
                        .ToArray();

                    fileName = uniqueDocuments.Length == 1 ? uniqueDocuments.Single().Path : application.WindowTitle;
                }
            }
            else
            {
                return null;
            }

            // An empty path from the title fallback yields no document rather than an unnamed one.
            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }

            // For a drive root such as C:\ GetFileName returns an empty string, so the group name
            // falls back to the whole path.
            var name = System.IO.Path.GetFileName(fileName);
            return new DocumentInfo
            {
                DocumentGroupName = StringTable.GetString(32768) +
                    (string.IsNullOrEmpty(name) ? fileName : name)?.TrimStart((char)ResourceArrays.GetInt32(13)),
                DocumentName = fileName,
                DocumentType = StringTable.GetString(32770)
            };
        }
        finally
        {
            // Runs on every return and exception path, so the shell COM object is always released
            // once it has been created.
            if (shell is { })
            {
                Marshal.FinalReleaseComObject(shell);
            }
        }

        bool TitleEquals(string title)
        {
            return string.Equals(title, application.WindowTitle, StringComparison.OrdinalIgnoreCase);
        }
    }
}
