// Stand-in for the host's shared library: application settings, kept as key and value pairs.
using System.Collections.Immutable;
using System.IO;

namespace Oblatix.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        string this[string key] { get; }
    }

    /// <summary>
    /// Immutable values: Update returns a copy with the key set.
    /// </summary>
    public sealed class GlobalAppSettingsValues : IGlobalAppSettingsSnapshot
    {
        private readonly ImmutableDictionary<string, string> _values;

        private GlobalAppSettingsValues(ImmutableDictionary<string, string> values)
        {
            _values = values;
        }

        public static GlobalAppSettingsValues Empty { get; } = new(ImmutableDictionary<string, string>.Empty);

        public string this[string key] => _values.GetValueOrDefault(key);

        public GlobalAppSettingsValues Update(string key, string value) => new(_values.SetItem(key, value));
    }

    public class GlobalAppSettings
    {
        public GlobalAppSettingsValues Defaults { get; set; } = GlobalAppSettingsValues.Empty;

        public IGlobalAppSettingsSnapshot GetSnapshot() => Defaults;
    }

    public static class ClientAppSettingsDefaults
    {
        public static void SetClientDefaults(GlobalAppSettings appSettings)
        {
            appSettings.Defaults = appSettings.Defaults.Update("paths.logsDir", "Logs");
        }
    }

    public static class AppSettingsSnapshotExtensions
    {
        public static string DataDir(this IGlobalAppSettingsSnapshot snapshot) => snapshot["paths.dataDir"];

        /// <summary>
        /// The logs folder, under the data folder.
        /// </summary>
        public static string LogsDir(this IGlobalAppSettingsSnapshot snapshot) => Path.Combine(snapshot.DataDir(), snapshot["paths.logsDir"]);
    }
}
