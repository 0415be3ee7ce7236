/*
 * Matches the active window to a recently used file. A match needs the window title to contain a
 * listed file name and one of that file's recorded applications to resemble the window's process,
 * product or executable name. Parsed lists are cached per list path with their last-write time.
 * GetDocument first calls RefreshLists, which does work at most once every ten seconds: it drops
 * vanished lists, rereads changed ones, and keeps only files used within the last 90 days.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace ManicTime.Client.Plugins.RecentFiles;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.FindOnce, CallOrder = 2)] // Low call order to allow doc detection from other plugins.
public class RecentFilesRetriever : IDocumentRetreiver
{
    /// <summary>
    /// Keyed by list file path. Modified is the file's last-write time when read and lets unchanged
    /// lists be skipped.
    /// </summary>
    private readonly Dictionary<string, (DateTime Modified, List<RecentFile> Files)>
        _lists = new ();

    static readonly TimeSpan MaxFileAge = TimeSpan.FromDays(90);
    const int MinFileNameLength = 4;
    const int MinAppNameLength = 3;

    static readonly TimeSpan ListCheckInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// A deadline in TickCount64 milliseconds. It starts at zero, so the first call always
    /// refreshes.
    /// </summary>
    private long _nextListCheck;

    public DocumentInfo? GetDocument(ApplicationInfo application)
    {
        var title = application.WindowTitle;
        if (string.IsNullOrEmpty(title))
            return null;

        RefreshLists();
        var allProcessNames = new[]
        {
            application.ProcessName,
            application.Product,
            // At least OpenOffice has stripped name as process name
            // while file name in bookmark has .bin extension.
            Path.GetFileName(application.Filename),
        };
        // Normalizing lowercases the name and keeps letters and digits only, so soffice.bin
        // becomes sofficebin. Names shorter than three characters after this are dropped, and with
        // none left nothing can match.
        var appNames = allProcessNames.Select(Normalize).Where(n => n.Length >= MinAppNameLength).ToArray();
        if (appNames.Length == 0)
            return null;

        // Longer file names rank first, so a title containing report.txt picks report.txt over
        // port.txt. Ties go to the most recent use, and the first candidate whose file still
        // exists is returned.
        RecentFile? found = _lists.Values.SelectMany(l => l.Files)
            .Where(f => f.FileName.Length >= MinFileNameLength && title.Contains(f.FileName, StringComparison.Ordinal))
            .Select(f => (File: f, LastUsedUtc: GetLastUseByApp(f, appNames)))
            .Where(f => f.LastUsedUtc.HasValue)
            .OrderByDescending(f => f.File.FileName.Length)
            .ThenByDescending(f => f.LastUsedUtc)
            .Select(f => f.File)
            .FirstOrDefault(f => File.Exists(f.Path));
        if (found is null)
            return null;

        return new DocumentInfo
        {
            DocumentName = found.Path,
            DocumentGroupName = found.FileName,
            DocumentType = "ManicTime/Files"
        };
    }

    /// <summary>
    /// Returns the latest use time among the file's applications whose name or program matches any
    /// window name, or null if none match.
    /// </summary>
    private static DateTime? GetLastUseByApp(RecentFile file, string[] appNames)
    {
        DateTime? lastUsedUtc = null;
        foreach (var app in file.Applications)
        {
            var listAppName = Normalize(app.Name);
            var listProgramName = Normalize(app.Program);
            if (appNames.Any(appName => IsSameName(appName, listAppName) || IsSameName(appName, listProgramName)) &&
                (lastUsedUtc is null || app.LastUsedUtc > lastUsedUtc))
            {
                lastUsedUtc = app.LastUsedUtc;
            }
        }
        return lastUsedUtc;
    }

    /// <summary>
    /// Containment is checked in both directions, so atomeditor matches atom. Only the list name's
    /// length is checked here, because the caller already filtered the window names.
    /// </summary>
    private static bool IsSameName(string appName, string listName)
    {
        // AtomEditor and AtomEditor.exe process names in "recently used" list files usually end with Atom or Atom.exe
        return listName.Length >= MinAppNameLength
               && (appName.Contains(listName, StringComparison.Ordinal)
                   || listName.Contains(appName, StringComparison.Ordinal));
    }

    private static string Normalize(string name) =>
        new string((name ?? string.Empty).ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    private void RefreshLists()
    {
        long now = Environment.TickCount64;
        if (now < _nextListCheck)
            return;
        // The deadline is moved before any reading, so even a failing refresh waits the full
        // interval before the next attempt.
        _nextListCheck = now + (long)ListCheckInterval.TotalMilliseconds;

        var usedAfterUtc = TimeProvider.System.GetUtcNow().UtcDateTime - MaxFileAge;
        var listFiles = RecentFilesList.GetListFiles().ToArray();

        // Cached lists whose files are no longer found are evicted.
        var removed = _lists.Keys.Where(p => listFiles.All(f => f.Path != p)).ToArray();
        foreach (string path in removed)
        {
            _lists.Remove(path);
        }
        foreach (var listFile in listFiles)
        {
            var modified = File.GetLastWriteTimeUtc(listFile.Path);
            if (_lists.TryGetValue(listFile.Path, out var cached) && cached.Modified == modified)
                continue;
            try
            {
                _lists[listFile.Path] = (modified, RecentFilesList.Read(listFile, usedAfterUtc));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException)
            {
                // An unreadable or malformed list is removed rather than cached, so it is tried
                // again on the next refresh.
                _lists.Remove(listFile.Path);
            }
        }
    }
}
