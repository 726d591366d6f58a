/*
 * Persists launcher settings as indented JSON in config.json under the LaunchPad directory,
 * copying values between the static ConfigFileVariables fields and a private data class.
 * InitializeConfig must run first so the directory exists and a default file is written.
 * SaveConfig snapshots the current static values, and LoadConfig copies them back.
 * UpdateLoginServerAddress separately rewrites one key in a game config text file.
 */
using Newtonsoft.Json;
using System.IO;

namespace DorlaNix.data {

    public static class ConfigManager {
        private static string ConfigPath => Path.Combine(LauncherClientVariables.LaunchPadDirectory, "config.json");

        /// <summary>
        /// Each initializer reads the current static value, so a new instance is a snapshot for
        /// saving; when loading, keys missing from the file keep the current static value.
        /// </summary>
        private sealed class ConfigData {
            public string launcherVersion { get; set; } = ConfigFileVariables.launcherVersion;
            public string InstallDirectory { get; set; } = ConfigFileVariables.InstallDirectory;
            public bool isInstalled { get; set; } = ConfigFileVariables.isInstalled;
            public bool isDirectorySet { get; set; } = ConfigFileVariables.isDirectorySet;
            public bool soundsEnabled { get; set; } = ConfigFileVariables.soundsEnabled;
        }

        public static void InitializeConfig() {
            Directory.CreateDirectory(LauncherClientVariables.LaunchPadDirectory);
            if (!File.Exists(ConfigPath))
                SaveConfig();
        }

        public static void LoadConfig() {
            if (!File.Exists(ConfigPath))
                return;

            // A file holding just null deserializes to null, and then no setting changes.
            var config = JsonConvert.DeserializeObject<ConfigData>(File.ReadAllText(ConfigPath));
            if (config == null)
                return;

            // launchPadVersion is not a ConfigData property, so loading never touches it.
            ConfigFileVariables.launcherVersion = config.launcherVersion;
            ConfigFileVariables.InstallDirectory = config.InstallDirectory;
            ConfigFileVariables.isInstalled = config.isInstalled;
            ConfigFileVariables.isDirectorySet = config.isDirectorySet;
            ConfigFileVariables.soundsEnabled = config.soundsEnabled;
        }

        public static void SaveConfig() {
            File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(new ConfigData(), Formatting.Indented));
        }

        public static void UpdateLoginServerAddress(string path) {
            var lines = File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++) {
                // Only lines beginning exactly with this key and equals sign are replaced; if none
                // match, the file is written back unchanged.
                if (lines[i].StartsWith("loginServerAddress0="))
                    lines[i] = "loginServerAddress0=" + LauncherClientVariables.serverAddress;
            }
            File.WriteAllLines(path, lines);
        }
    }
}
