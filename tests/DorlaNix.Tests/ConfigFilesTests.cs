/*
 * Tests the file-based settings code against paths under Root from LauncherTestBase: the JSON
 * config round trip, the login server address rewrite and the user config session writer. The
 * tests change shared static variables, and the first one resets launchPadVersion and
 * soundsEnabled at its end.
 */
using System.IO;
using DorlaNix.data;
using DorlaNix.data.auth;
using Xunit;

namespace DorlaNix.Tests
{
    public class ConfigFilesTests : LauncherTestBase
    {
        [Fact]
        public void Saved_config_loads_back_and_keeps_the_compiled_launchpad_version()
        {
            // A nested LaunchPad path under Root exercises the directory creation in
            // InitializeConfig.
            LauncherClientVariables.LaunchPadDirectory = Path.Combine(Root, "new", "LaunchPad");
            ConfigManager.InitializeConfig();
            ConfigFileVariables.launcherVersion = "2.1.0";
            ConfigFileVariables.InstallDirectory = Path.Combine(Root, "Games", "Elvanix");
            ConfigFileVariables.isInstalled = true;
            ConfigFileVariables.isDirectorySet = true;
            ConfigFileVariables.soundsEnabled = false;
            ConfigManager.SaveConfig();

            // The values change after saving, so the assertions pass only if LoadConfig brings the
            // saved ones back from disk.
            ConfigFileVariables.launcherVersion = "0.0.1";
            ConfigFileVariables.InstallDirectory = Root;
            ConfigFileVariables.isInstalled = false;
            ConfigFileVariables.isDirectorySet = false;
            ConfigFileVariables.soundsEnabled = true;
            ConfigFileVariables.launchPadVersion = "9.9.9";
            // This second call must not overwrite the existing file, or the changed values would
            // replace the saved ones.
            ConfigManager.InitializeConfig();
            ConfigManager.LoadConfig();

            Assert.Equal("2.1.0", ConfigFileVariables.launcherVersion);
            Assert.Equal(Path.Combine(Root, "Games", "Elvanix"), ConfigFileVariables.InstallDirectory);
            Assert.True(ConfigFileVariables.isInstalled);
            Assert.True(ConfigFileVariables.isDirectorySet);
            Assert.False(ConfigFileVariables.soundsEnabled);
            // launchPadVersion isn't stored in the JSON, so it keeps the value set just before
            // loading.
            Assert.Equal("9.9.9", ConfigFileVariables.launchPadVersion);
            // Resets shared statics that other tests may read.
            ConfigFileVariables.launchPadVersion = "1.02.23";
            ConfigFileVariables.soundsEnabled = true;
        }

        [Fact]
        public void Login_server_address_is_the_only_line_rewritten()
        {
            var path = Path.Combine(Root, "swgemu_login.cfg");
            File.WriteAllLines(path, new[] { "[ClientGame]", "loginServerAddress0=old.example", "loginServerPort0=44453" });
            LauncherClientVariables.serverAddress = "127.0.0.1";

            ConfigManager.UpdateLoginServerAddress(path);

            // The header and the port line stay as they were.
            Assert.Equal(new[] { "[ClientGame]", "loginServerAddress0=127.0.0.1", "loginServerPort0=44453" }, File.ReadAllLines(path));
        }

        [Fact]
        public void User_cfg_session_keeps_other_lines_and_sets_both_keys()
        {
            var path = Path.Combine(Root, "user.cfg");
            File.WriteAllLines(path, new[] { "[ClientGame]", "loginClientID=old", "skipIntro=1", "[SwgClient]", "allowMultipleInstances=true" });

            UserCfgSessionWriter.WriteLauncherSession(path, "kira", "s-9");

            // loginClientID is replaced in place, skipIntro is kept, and the missing Station
            // section is appended at the end.
            Assert.Equal(new[] { "[ClientGame]", "loginClientID=kira", "skipIntro=1", "[SwgClient]", "allowMultipleInstances=true", "[Station]", "sessionId=s-9" },
                File.ReadAllLines(path));

            // With no file at all, both sections are created in the order of the calls.
            File.Delete(path);
            UserCfgSessionWriter.WriteLauncherSession(path, "kira", "s-10");
            Assert.Equal(new[] { "[ClientGame]", "loginClientID=kira", "[Station]", "sessionId=s-10" }, File.ReadAllLines(path));
        }
    }
}
