using System.Runtime.InteropServices;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.AutoDeskInventor;
using Xunit;

namespace ClientPlugins.Tests;

public class DocumentRetrieverTests
{
    /// <summary>
    /// Process names match ignoring case. The COM error naming Inventor.Application shows the
    /// automation object was asked for.
    /// </summary>
    [Theory]
    [InlineData("Inventor")]
    [InlineData("INVENTOR")]
    public void InventorRetrieverAsksForTheAutomationObjectOfAnInventorProcess(string processName)
    {
        var retriever = new InventorRetriever();

        var error = Assert.Throws<COMException>(() => retriever.GetDocument(new ApplicationInfo { ProcessName = processName, WindowTitle = "Part1.ipt" }));

        Assert.Contains("Inventor.Application", error.Message);
    }

    [Fact]
    public void InventorRetrieverSkipsAnotherProcess()
    {
        Assert.Null(new InventorRetriever().GetDocument(new ApplicationInfo { ProcessName = "notepad", WindowTitle = "Part1.ipt" }));
    }
}
