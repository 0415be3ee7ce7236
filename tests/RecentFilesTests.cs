/*
 * Tests the recent-files document retriever against real XBEL bookmark lists written to a
 * temporary folder. The constructor writes the target files and several lists, then points
 * XDG_DATA_HOME and HOME at them. Each test builds the plug-in's services and asks the single
 * retriever for the document behind a process name and window title. The lists cover a main list,
 * a list in a subfolder, a flatpak app's list under HOME, and a broken file, so the tests show
 * which entries are accepted or rejected by application, age and file existence.
 */
using System;
using System.IO;
using System.Linq;
using ManicTime.Client.Plugins.RecentFiles;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// Lists under a temporary XDG_DATA_HOME and HOME: the main one, one in a subfolder, one of a
/// flatpak app, and one that is not valid XML.
/// </summary>
public class RecentFilesTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly string _home = Environment.GetEnvironmentVariable("HOME");
    private readonly string _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public RecentFilesTests()
    {
        // The round-trip "o" format gives the modified timestamp in the form the bookmarks store,
        // so these entries count as recently used.
        var now = DateTime.UtcNow.ToString("o");
        // Only these files exist on disk. gone.txt is listed in a bookmark but never created, so
        // it stands for a file deleted after it was used.
        foreach (var file in new[] { "notes.txt", "mynotes.txt", "old.txt", "other.txt", "picture.png", "run.txt" })
            Write(Path.Combine("files", file), "");
        Write("data/recently-used.xbel", List(
            Bookmark("notes.txt", "Text Editor", "'/usr/bin/gedit %U'", now),
            Bookmark("old.txt", "Text Editor", "gedit", "2020-01-01T00:00:00Z"),
            Bookmark("other.txt", "Kate", "kate %U", now),
            Bookmark("gone.txt", "Text Editor", "gedit", now),
            Bookmark("run.txt", "Viewer", "flatpak run --branch=stable org.example.Viewer %U", now)));
        Write("data/gedit/recently-used.xbel", List(Bookmark("mynotes.txt", "Writer", "", now)));
        // Truncated XML. The other lists must still be read in spite of this file.
        Write("data/broken/recently-used.xbel", "<xbel><bookmark");
        // A flatpak app's own list lives under HOME/.var/app/<app id>/data, and the folder name
        // identifies its owner.
        Write("home/.var/app/org.gimp.GIMP/data/recently-used.xbel", List(Bookmark("picture.png", "Image Editor", "/app/bin/editor %U", now)));
        // The variables are changed only after all files are written.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_root, "data"));
        Environment.SetEnvironmentVariable("HOME", Path.Combine(_root, "home"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        Directory.Delete(_root, true);
    }

    private void Write(string path, string text)
    {
        path = Path.Combine(_root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// Builds one XBEL bookmark for a file under the temporary files folder, with a single
    /// application entry giving its name, exec line and last-modified time.
    /// </summary>
    private string Bookmark(string file, string name, string exec, string modified) =>
        $"<bookmark href=\"file://{_root}/files/{file}\"><info><metadata><bookmark:applications>" +
        $"<bookmark:application name=\"{name}\" exec=\"{exec}\" modified=\"{modified}\" count=\"1\"/>" +
        "</bookmark:applications></metadata></info></bookmark>";

    /// <summary>
    /// Wraps bookmarks in an xbel root that declares the bookmark namespace, which the
    /// bookmark:application elements need.
    /// </summary>
    private static string List(params string[] bookmarks) =>
        "<?xml version=\"1.0\"?><xbel version=\"1.0\" xmlns:bookmark=\"http://www.freedesktop.org/standards/desktop-bookmarks\">" +
        string.Concat(bookmarks) + "</xbel>";

    /// <summary>
    /// Runs the plug-in's own service registration on an empty collection. Single fails unless
    /// exactly one document retriever is registered.
    /// </summary>
    private static IDocumentRetreiver CreateRetriever()
    {
        var services = new ServiceCollection();
        new RecentFilesPluginServiceConfigurator().ConfigureServices(services);
        return services.BuildServiceProvider().GetServices<IDocumentRetreiver>().Single();
    }

    [Fact]
    public void FindsTheFileNamedInTheWindowTitle()
    {
        var document = CreateRetriever().GetDocument(new ApplicationInfo { ProcessName = "gedit", WindowTitle = "notes.txt (~/files) - gedit" });

        // DocumentName is the full path from the bookmark's href, and DocumentGroupName is just
        // the file name.
        Assert.Equal(Path.Combine(_root, "files", "notes.txt"), document.DocumentName);
        Assert.Equal("notes.txt", document.DocumentGroupName);
        Assert.Equal("ManicTime/Files", document.DocumentType);
    }

    [Theory]
    [InlineData("gedit", "mynotes.txt - gedit", "mynotes.txt")] // longest name, subfolder list owner
    [InlineData("org.gimp.GIMP", "picture.png - GIMP", "picture.png")] // flatpak list owner
    [InlineData("org.example.Viewer", "run.txt", "run.txt")] // flatpak run exec gives the app id
    [InlineData("gedit", "old.txt - gedit", null)] // used more than 90 days ago
    [InlineData("gedit", "other.txt - gedit", null)] // used only by another application
    [InlineData("gedit", "gone.txt - gedit", null)] // deleted since
    [InlineData("gedit", "", null)]
    public void AppliesTheListRules(string processName, string title, string expectedFileName)
    {
        var document = CreateRetriever().GetDocument(new ApplicationInfo { ProcessName = processName, WindowTitle = title });

        // The ?. operator lets the null cases compare against a retriever that returns no document
        // at all.
        Assert.Equal(expectedFileName, document?.DocumentGroupName);
    }
}
