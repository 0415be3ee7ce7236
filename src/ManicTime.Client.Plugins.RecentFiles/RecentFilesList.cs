/*
 * Finds and parses the desktop "recently used" bookmark lists (XBEL files). GetListFiles checks
 * the XDG data folder (XDG_DATA_HOME, or ~/.local/share when that is unset), each of its direct
 * subfolders, and the data folder of each flatpak application under ~/.var/app with that folder's
 * subfolders. It keeps only lists that exist. Read loads one list and returns its file bookmarks
 * together with the applications that used them after a cutoff.
 */
using System.Xml.Linq;

namespace ManicTime.Client.Plugins.RecentFiles;

internal sealed record RecentFile(string Path, string FileName, RecentFileApplication[] Applications);
internal sealed record RecentFileApplication(string Name, string Program, DateTime LastUsedUtc);

internal sealed record RecentFilesListFile(string Path, string? Owner);

internal static class RecentFilesList
{
    private const string ListFileName = "recently-used.xbel";
    private static readonly XNamespace BookmarkNamespace =
        "http://www.freedesktop.org/standards/desktop-bookmarks";

    public static IEnumerable<RecentFilesListFile> GetListFiles()
    {
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var expectedDataFolder = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        if (string.IsNullOrEmpty(expectedDataFolder))
            expectedDataFolder = Path.Combine(userProfile, ".local", "share");

        // The sequence stays lazy here, so no directory is enumerated until the ToArray call at
        // the end.
        var files = GetListFiles(expectedDataFolder, null);

        // sandboxed flatpak applications
        string flatpakFolder = Path.Combine(userProfile, ".var", "app");
        if (Directory.Exists(flatpakFolder))
        {
            files = files.Concat(Directory.EnumerateDirectories(flatpakFolder)
                .SelectMany(appFolder =>
                    GetListFiles(Path.Combine(appFolder, "data"), Path.GetFileName(appFolder))));
        }

        return files.Where(f => File.Exists(f.Path)).ToArray();
    }

    private static IEnumerable<RecentFilesListFile> GetListFiles(string dataFolder, string? owner)
    {
        if (!Directory.Exists(dataFolder))
            return [];

        // The owner is null for the main data folder's own list and the subfolder name for its
        // subfolders. For flatpak lists the passed-in application folder name always wins, even
        // for nested subfolders.
        return Directory.EnumerateDirectories(dataFolder)
            .Select(appFolder => new RecentFilesListFile(GetFilePath(appFolder), owner ?? Path.GetFileName(appFolder)))
            .Prepend(new RecentFilesListFile(GetFilePath(dataFolder), owner));
    }

    private static string GetFilePath(string appFolder) => Path.Combine(appFolder, ListFileName);

    public static List<RecentFile> Read(RecentFilesListFile listFile, DateTime usedAfterUtc)
    {
        var recentFiles = new List<RecentFile>();
        var document = XDocument.Load(listFile.Path);
        // A document without a root yields no bookmarks instead of throwing.
        foreach (var bookmark in document.Root?.Elements("bookmark") ?? [])
        {
            // Bookmarks whose href is missing, relative or not a file: URI (for example http) are
            // skipped.
            if (!(Uri.TryCreate(
                        bookmark.Attribute("href")?.Value, UriKind.Absolute, out var uri)
                    && uri.IsFile))
                continue;

            // Application entries are looked up anywhere below the bookmark under the bookmark
            // namespace. Entries whose modified time fails to parse get DateTime.MinValue, so the
            // Where filter drops them whenever the cutoff is later than that.
            var apps = bookmark.Descendants(BookmarkNamespace + "application")
                .Select(a => new RecentFileApplication(
                    a.Attribute("name")?.Value ?? string.Empty,
                    // For list files of flatpak-sandboxed applications the owning application id
                    // is used as program, because the bookmark's exec data is not reliable there.
                    listFile.Owner ?? GetProgram(a.Attribute("exec")?.Value),
                    ParseTime(a.Attribute("modified")?.Value))
                )
                .Where(a => a.LastUsedUtc > usedAfterUtc)
                .ToArray();
            if (apps.Length > 0)
            {
                // LocalPath turns the URI back into a filesystem path with percent-escapes
                // decoded.
                recentFiles.Add(new RecentFile(uri.LocalPath,
                    Path.GetFileName(uri.LocalPath), apps));
            }
        }
        return recentFiles;
    }

    /// <summary>
    /// For example, '/usr/bin/gedit %u' loses its quotes and the %u placeholder, leaving
    /// /usr/bin/gedit, which returns gedit. For "flatpak run --branch=stable org.gimp.GIMP %U",
    /// dropping the dash options and the placeholder leaves three words, so the last one,
    /// org.gimp.GIMP, is returned.
    /// </summary>
    private static string GetProgram(string? exec)
    {
        var words = (exec ?? string.Empty).Trim('\'', '"', ' ')
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => !p.StartsWith('%') && !p.StartsWith('-'))
            .ToArray();
        if (words.Length == 0)
            return string.Empty;

        if (words[0] == "flatpak" && words.Length > 2)
        {
            // last word should be the id of flatpak application e.g. com.google.Chrome, org.gimp.GIMP
            // https://docs.flatpak.org/en/latest/flatpak-command-reference.html
            return words[^1];
        }

        return Path.GetFileName(words[0]);
    }

    /// <summary>
    /// AssumeUniversal reads text without an offset as UTC, and AdjustToUniversal converts text
    /// with an offset to UTC, so the result is comparable with the UTC cutoff.
    /// </summary>
    private static DateTime ParseTime(string? value)
    {
        if (!DateTime.TryParse(value,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal
                | System.Globalization.DateTimeStyles.AssumeUniversal, out var time))
            return DateTime.MinValue;
        return time;
    }
}
