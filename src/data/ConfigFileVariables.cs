/*
 * Static settings with initial values: two version strings, an install folder under the
 * application's base directory, and flags for install state, directory choice and sounds.
 */
using System;
using System.IO;

namespace DorlaNix.data {

    public static class ConfigFileVariables {
        public static string launcherVersion = "0.0.1";
        public static string launchPadVersion = "1.02.23";
        public static string InstallDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Elvanix");
        public static bool isInstalled = false;
        public static bool isDirectorySet = false;
        public static bool soundsEnabled = true;
    }
}
