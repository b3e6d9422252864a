using System.Reflection;
using System.Text;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using OpenMcdf;
using Plugins.CustomTitle;
using Xunit;

namespace ClientPlugins.Tests;

public class CustomTitleTests
{
    /// <summary>
    /// A null process id stays null. A jump-list lookup for such a window then throws
    /// InvalidOperationException, as the jump-list test shows.
    /// </summary>
    private static ApplicationInfo Window(string process, string title, int? processId = null) =>
        new() { ProcessName = process, WindowTitle = title, ProcessId = processId };

    /// <summary>
    /// With rules null no file is written, so start-up creates the default one. Settings are passed
    /// as NAME=value. Single throws unless exactly one CustomTitleRetreiver is registered.
    /// </summary>
    private static (HostContainer host, IDocumentRetreiver retriever, string rulesFile) Start(string rules, params string[] settings)
    {
        var content = TestHost.NewFolder();
        var rulesFile = Path.Combine(content, "CustomTitle.txt");
        if (rules != null)
            File.WriteAllText(rulesFile, rules);
        var host = TestHost.Start(content, null, settings);
        return (host, host.Provider.GetServices<IDocumentRetreiver>().OfType<CustomTitleRetreiver>().Single(), rulesFile);
    }

    [Fact]
    public void StartCreatesTheDefaultRulesFileOnlyWhenMissingAndFollowsTheJumpListSetting()
    {
        var (host, _, rulesFile) = Start(null);
        var defaults = File.ReadAllText(rulesFile);
        // Every non-empty line of the default file starts with "#", so the defaults hold no active
        // rule.
        Assert.All(defaults.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries), line => Assert.StartsWith("#", line));
        var jumpList = host.Provider.GetRequiredService<JumpListRecentFileRetriever>();
        Assert.False(jumpList.IsEnabled);
        // The setting is read on each call, so changing it after start turns the jump list on.
        host.Settings.Set("JUMP_LIST_ENABLED_SETTING", "true");
        Assert.True(jumpList.IsEnabled);

        // An existing rules file is left as it is.
        Assert.Equal("kept", File.ReadAllText(Start("kept").rulesFile));
        Assert.True(Start("", "JUMP_LIST_ENABLED_SETTING=true").host.Provider.GetRequiredService<JumpListRecentFileRetriever>().IsEnabled);
    }

    [Fact]
    public void StartMovesAnOldRulesFileFromTheDataFolderOrDeletesItWhenItHoldsTheDefaults()
    {
        var content = TestHost.NewFolder();
        // When no rules file exists yet, an old file in the content folder is moved to
        // CustomTitle.txt.
        File.WriteAllText(Path.Combine(content, "OLD_RULES_FILE_NAME"), "chrome\t(.+)");
        TestHost.Start(content);
        Assert.Equal("chrome\t(.+)", File.ReadAllText(Path.Combine(content, "CustomTitle.txt")));
        Assert.False(File.Exists(Path.Combine(content, "OLD_RULES_FILE_NAME")));

        var second = TestHost.NewFolder();
        TestHost.Start(second);
        var defaultRules = File.ReadAllText(Path.Combine(second, "CustomTitle.txt"));
        // When the old file holds exactly the defaults and a rules file already exists, the old
        // one is deleted and the user's rules stay.
        File.WriteAllText(Path.Combine(second, "OLD_RULES_FILE_NAME"), defaultRules);
        File.WriteAllText(Path.Combine(second, "CustomTitle.txt"), "mine");
        TestHost.Start(second);
        Assert.False(File.Exists(Path.Combine(second, "OLD_RULES_FILE_NAME")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(second, "CustomTitle.txt")));
    }

    [Fact]
    public void DocumentComesFromTheFirstMatchingRuleLocalRulesBeforeCommonOnes()
    {
        var content = TestHost.NewFolder();
        var assemblyDir = TestHost.NewFolder();
        // Columns are tab-separated: process, title pattern for the group, then an optional
        // document pattern, group template and document template. Lines starting with "#" are
        // ignored.
        File.WriteAllText(Path.Combine(content, "CustomTitle.txt"), string.Join(Environment.NewLine,
            "# chrome\t(.+)",
            "chrome\t(.+?)\\.pdf - Google Chrome\t(.+) - Google Chrome",
            "chrome\t(\\w+) - Google Chrome",
            "word\t(.+) - Word\tnever\t$1\tskipped",
            "word\t(.+) - Word\t \t$1 (Word)",
            "notepad\t^(.+) - Notepad$\t^(.+) - Notepad$\tNP $1\tdoc $1"));
        File.WriteAllText(Path.Combine(assemblyDir, "PluginData\\welmevik\\CustomTitle\\CustomTitle.txt"),
            "chrome\t(.+) - Google Chrome" + Environment.NewLine + "excel\t(.+) - Excel");
        // Rules from the PluginData folder beside the assembly are tried after the content
        // folder's rules.
        var retriever = TestHost.Start(content, assemblyDir).Provider.GetServices<IDocumentRetreiver>().OfType<CustomTitleRetreiver>().Single();

        // Process names match ignoring case. The second rule gives the group "Invoice 42" from the
        // title pattern and the document "Invoice 42.pdf" from the third column, and documents get
        // the type "CT".
        var pdf = retriever.GetDocument(Window("CHROME", "Invoice 42.pdf - Google Chrome"));
        Assert.Equal(("Invoice 42", "Invoice 42.pdf", "CT"), (pdf.DocumentGroupName, pdf.DocumentName, pdf.DocumentType));
        var news = retriever.GetDocument(Window("chrome", "News - Google Chrome"));
        Assert.Equal(("News", "News"), (news.DocumentGroupName, news.DocumentName));
        // The first word rule is skipped because "never" does not match the title. The next one
        // applies "$1 (Word)" to both names.
        var word = retriever.GetDocument(Window("word", "plan.docx - Word"));
        Assert.Equal(("plan.docx (Word)", "plan.docx (Word)"), (word.DocumentGroupName, word.DocumentName));
        var notepad = retriever.GetDocument(Window("notepad", "todo.txt - Notepad"));
        Assert.Equal(("NP todo.txt", "doc todo.txt"), (notepad.DocumentGroupName, notepad.DocumentName));
        // Only the common file has an excel rule.
        Assert.Equal("budget", retriever.GetDocument(Window("excel", "budget - Excel")).DocumentName);
        // Patterns are not anchored, so the local rule (\w+) matches "b - Google Chrome". It wins
        // over the common (.+) rule, which would give "a b".
        Assert.Equal("b", retriever.GetDocument(Window("chrome", "a b - Google Chrome")).DocumentName);
        Assert.Null(retriever.GetDocument(Window("chrome", "no match")));
        Assert.Null(retriever.GetDocument(Window("firefox", "x - Mozilla Firefox")));
    }

    [Fact]
    public void ARuleAddedToTheFileAppliesToTheNextWindow()
    {
        var (_, retriever, rulesFile) = Start("word\t(.+) - Word");
        Assert.Null(retriever.GetDocument(Window("excel", "budget.xlsx - Excel")));

        File.AppendAllText(rulesFile, Environment.NewLine + "excel\t(.+) - Excel");

        DocumentInfo document = null;
        // Changes are picked up asynchronously, so this polls for up to 100 × 50 ms = 5 s.
        for (var i = 0; i < 100 && document == null; i++, Thread.Sleep(50))
            document = retriever.GetDocument(Window("excel", "budget" + i + ".xlsx - Excel"));
        Assert.NotNull(document);

        // A change that comes while a lookup holds the rules lets the retriever be disposed.
        var rulesLock = typeof(CustomTitleRetreiver).GetField("syncLock", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(retriever);
        // The lock is the private field syncLock, read by name. Renaming the field breaks this
        // test.
        var disposed = Task.Run(() =>
        {
            lock (rulesLock)
            {
                File.AppendAllText(rulesFile, Environment.NewLine + "paint\t(.+) - Paint");
                Thread.Sleep(1000);
                ((IDisposable)retriever).Dispose();
            }
        });
        // The ten-second wait fails the test if the reload and Dispose block each other.
        Assert.True(disposed.Wait(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void JumpListGivesTheFullPathOfTheGroupsFileAndAMissIsCachedOnlyAfterTheRetries()
    {
        var config = TestHost.NewFolder();
        // AutomaticDestinationsFolder follows XDG_CONFIG_HOME, which is set here to a fresh
        // folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        var folder = JumpListRecentFileRetriever.AutomaticDestinationsFolder;
        Directory.CreateDirectory(folder);
        WriteJumpList(Path.Combine(folder, "old.automaticDestinations-ms"), 1, "/old/report.docx");
        // The old jump list is a day older, so only the newer file's "/home/x/report.docx" may be
        // returned.
        File.SetLastWriteTimeUtc(Path.Combine(folder, "old.automaticDestinations-ms"), DateTime.UtcNow.AddDays(-1));
        WriteJumpList(Path.Combine(folder, "new.automaticDestinations-ms"), 4, "C:\\Users\\x\\notes.txt", "/home/x/report.docx");
        var (_, retriever, _) = Start("winword\t(.+) - Word", "JUMP_LIST_ENABLED_SETTING=true");

        // The title's file name matches a jump-list path ignoring case and gives the full path.
        Assert.Equal("/home/x/report.docx", retriever.GetDocument(Window("winword", "REPORT.docx - Word", 7)).DocumentName);
        Assert.Equal("C:\\Users\\x\\notes.txt", retriever.GetDocument(Window("winword", "notes.txt - Word", 7)).DocumentName);
        // Without a process id the lookup throws.
        Assert.Throws<InvalidOperationException>(() => retriever.GetDocument(Window("winword", "notes.txt - Word")));

        var missing = Window("winword", "other.docx - Word", 7);
        // Three misses give the plain name and are retried, so the fourth call finds the entry
        // written meanwhile.
        for (var i = 0; i < 3; i++)
            Assert.Equal("other.docx", retriever.GetDocument(missing).DocumentName);
        WriteJumpList(Path.Combine(folder, "new.automaticDestinations-ms"), 4, "/home/x/other.docx");
        Assert.Equal("/home/x/other.docx", retriever.GetDocument(missing).DocumentName);

        var gone = Window("winword", "gone.docx - Word", 7);
        // After four misses the miss is cached, so the entry written afterwards is not seen.
        for (var i = 0; i < 4; i++)
            Assert.Equal("gone.docx", retriever.GetDocument(gone).DocumentName);
        WriteJumpList(Path.Combine(folder, "new.automaticDestinations-ms"), 4, "/home/x/gone.docx");
        Assert.Equal("gone.docx", retriever.GetDocument(gone).DocumentName);
    }

    [Fact]
    public void UnreadableJumpListsAreNotFinal()
    {
        var folder = Path.Combine(TestHost.NewFolder(), "broken.automaticDestinations-ms");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.GetDirectoryName(folder));
        var retriever = new JumpListRecentFileRetriever();
        // The second value tells whether a miss is final. No folder or an unreadable file gives
        // false, so the lookup is retried. An empty folder gives true.
        Assert.Equal((null, false), retriever.GetRecentFilePathDocument("a.txt", 1));
        Directory.CreateDirectory(JumpListRecentFileRetriever.AutomaticDestinationsFolder);
        Assert.Equal((null, true), retriever.GetRecentFilePathDocument("a.txt", 1));
        File.WriteAllText(Path.Combine(JumpListRecentFileRetriever.AutomaticDestinationsFolder, "x.automaticDestinations-ms"), "not a compound file");
        Assert.Equal((null, false), retriever.GetRecentFilePathDocument("a.txt", 1));
    }

    [Fact]
    public void CacheKeepsTheDocumentOfTheSameWindowAndCountsMissesPerWindow()
    {
        var cache = new RecentFileCache();
        var document = new DocumentInfo { DocumentName = "a" };
        Assert.Null(cache.GetOrClearFromCache(Window("word", "a - Word", 1)));
        cache.Cache(Window("word", "a - Word", 1), document);
        // Cached documents are keyed by the whole window, process id included.
        Assert.Same(document, cache.GetOrClearFromCache(Window("word", "a - Word", 1)));
        Assert.Null(cache.GetOrClearFromCache(Window("word", "a - Word", 2)));
        // Looking up another window cleared the entry, so coming back to the first one misses.
        Assert.Null(cache.GetOrClearFromCache(Window("word", "a - Word", 1)));

        // Each true counts a miss, and the fourth for the same window reports the limit exceeded.
        // A false call after that still gives true.
        Assert.False(cache.CheckJumpListFileRetryExceeded(true));
        Assert.False(cache.CheckJumpListFileRetryExceeded(true));
        Assert.Null(cache.GetOrClearFromCache(Window("word", "a - Word", 1)));
        Assert.False(cache.CheckJumpListFileRetryExceeded(true));
        Assert.True(cache.CheckJumpListFileRetryExceeded(true));
        Assert.True(cache.CheckJumpListFileRetryExceeded(false));
        // A lookup for another window resets the count.
        Assert.Null(cache.GetOrClearFromCache(Window("word", "b - Word", 1)));
        Assert.False(cache.CheckJumpListFileRetryExceeded(false));
    }

    private static void WriteJumpList(string file, int version, params string[] paths)
    {
        // The DestList stream starts with the version, the entry count and 24 zero bytes. Each
        // path then gets a fixed record (0x82 bytes from version 3, else 0x72) with the entry
        // number at 0x58, the write time at 0x64 (one minute later per entry) and the path length
        // in UTF-16 characters. The path follows, and from version 3 four zero bytes.
        var destList = new MemoryStream();
        var writer = new BinaryWriter(destList);
        writer.Write(version);
        writer.Write(paths.Length);
        writer.Write(new byte[24]);
        for (var i = 0; i < paths.Length; i++)
        {
            var record = new byte[version >= 3 ? 0x82 : 0x72];
            BitConverter.GetBytes(i + 1).CopyTo(record, 0x58);
            BitConverter.GetBytes(DateTime.UtcNow.AddMinutes(i).ToFileTimeUtc()).CopyTo(record, 0x64);
            BitConverter.GetBytes((ushort)paths[i].Length).CopyTo(record, version >= 3 ? 0x80 : 0x70);
            writer.Write(record);
            writer.Write(Encoding.Unicode.GetBytes(paths[i]));
            if (version >= 3)
                writer.Write(0);
        }
        // The file is deleted first, so a rewrite replaces the whole compound file.
        File.Delete(file);
        using var root = RootStorage.Create(file);
        using var stream = root.CreateStream("DestList");
        stream.Write(destList.ToArray());
    }
}
