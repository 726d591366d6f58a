/*
 * Holds launcher-wide settings in static fields with built-in defaults, and can overwrite some of
 * them from a remote JSON file. VariableLoaderService downloads that file, deserializes it into
 * UpdateVariables and copies the first LauncherClientVariablesData entry into
 * LauncherClientVariables. Any failure leaves the defaults in place. Code that reads the static
 * fields before the load has finished sees the defaults.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace DorlaNix.data {
    /// <summary>
    /// Root shape of the remote JSON: an array named LaunchPadVariables, of which only the first
    /// element is used.
    /// </summary>
    public class UpdateVariables {
        public List<LauncherClientVariablesData> LaunchPadVariables { get; set; }
    }

    /// <summary>
    /// Mutable defaults; the loader never changes LaunchPadDirectory, isSoundEnabled or the three
    /// URLs at the end.
    /// </summary>
    public static class LauncherClientVariables {
        public static string discord = "https://discord.gg/EXAMPLE";
        public static string website = "https://game-portal.example";
        public static string LaunchPadDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LaunchPad");
        public static string serverAddress = "login.game-portal.example";
        public static int serverPort = 44553;
        public static int serverPingPort = 44555;
        public static string clientWebhostURL = "http://files.mirror-host.example/client/";
        public static string launcherWebhostURL = "http://files.mirror-host.example/launcher/";
        public static bool isSoundEnabled = true;

        public static string apiBaseUrl = "http://login.game-portal.example:44557";
        public static string websiteUrl = "https://game-portal.example";
        public static string registerUrl = "https://game-portal.example/register.php";
    }

    public class LauncherClientVariablesData {
        public string discord { get; set; }
        public string website { get; set; }
        public string serverAddress { get; set; }
        public int serverPort { get; set; }
        public int serverPingPort { get; set; }
        public string clientWebhostURL { get; set; }
        public string launcherWebhostURL { get; set; }
    }

    public class VariableLoaderService {
        private readonly string _jsonUrl = "https://raw.githubusercontent.com/example-dev/ElvanixLauncher/refs/heads/master/data/staticConfig.json";

        /// <summary>
        /// Creates a new HttpClient for each call and disposes it when the method ends. Every field
        /// of the first entry is copied unconditionally, so a key that is absent from the JSON
        /// becomes null or 0 here.
        /// </summary>
        public async Task LoadAndApplyConfigAsync() {
            using var httpClient = new HttpClient();
            // The empty catch takes network, HTTP and JSON errors alike. The method therefore
            // never throws, and a caller cannot tell whether the remote values were applied.
            try {
                var jsonString = await httpClient.GetStringAsync(_jsonUrl);
                var rawConfig = JsonConvert.DeserializeObject<UpdateVariables>(jsonString);

                if (rawConfig != null) {
                    // Select the first (or primary) variable object
                    var config = rawConfig.LaunchPadVariables?.FirstOrDefault();
                    if (config != null) {
                        LauncherClientVariables.discord = config.discord;
                        LauncherClientVariables.website = config.website;
                        LauncherClientVariables.serverAddress = config.serverAddress;
                        LauncherClientVariables.serverPort = config.serverPort;
                        LauncherClientVariables.serverPingPort = config.serverPingPort;
                        LauncherClientVariables.clientWebhostURL = config.clientWebhostURL;
                        LauncherClientVariables.launcherWebhostURL = config.launcherWebhostURL;
                    }
                }
            } catch (Exception) {}
        }
    }
}
