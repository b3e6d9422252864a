using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Finkit.ManicTime.Common.Win32.COM;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Plugins.AutoDeskInventor;

/// <summary>
/// CacheAll caches every document this retriever returns.
/// </summary>
[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.CacheAll)]
// ReSharper disable once UnusedType.Global
public class InventorRetriever : DocumentRetreiverBase
{
    #region Overrides of DocumentRetriever
    protected override bool CheckForProcess(ApplicationInfo application)
    {
        // Matches "Inventor" ignoring case, so "inventor" or "INVENTOR" also qualify; any other
        // process name returns false and this retriever is skipped.
        return string.Equals(application.ProcessName , "Inventor" , StringComparison.OrdinalIgnoreCase );
    }

    /// <summary>
    /// Late-bound, so no Inventor interop assembly is referenced; every COM object taken is
    /// released.
    /// </summary>
    protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
    {
        object inventorApp = null;
        object activeDocument = null;
        try
        {
            inventorApp = MarshalEx.GetActiveObject("Inventor.Application");
            activeDocument = inventorApp.GetType().InvokeMember("ActiveDocument", BindingFlags.GetProperty, null, inventorApp, null);
            if (activeDocument == null)
                return null;

            var fullFileName = activeDocument.GetType().InvokeMember("FullFileName", BindingFlags.GetProperty, null, activeDocument, null) as string;
            if (string.IsNullOrEmpty(fullFileName))
                return null;

            return new DocumentInfo
            {
                DocumentGroupName = Path.GetFileName(fullFileName),
                DocumentName = fullFileName
            };
        }
        finally
        {
            if (activeDocument != null)
                Marshal.ReleaseComObject(activeDocument);
            if (inventorApp != null)
                Marshal.ReleaseComObject(inventorApp);
        }
    }
    #endregion
}
