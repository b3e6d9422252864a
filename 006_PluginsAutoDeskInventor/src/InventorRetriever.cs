using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using System;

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
    #endregion
}
