/*
 * Backs the client settings page. On load it copies the install directory and the sound flag from
 * ConfigFileVariables into the page and mirrors the flag to the main window; the sound toggle
 * writes the flag back to both places and saves the config. The remaining buttons either delegate
 * to the main window (file verification, directory selection, news navigation) or start external
 * processes for the install folder and the client setup tool. Hovering a button plays a short
 * embedded sound through NAudio; the three playback objects are replaced on each hover and
 * disposed when the page unloads.
 */
using NAudio.Wave;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media;
using DorlaNix.Properties;

namespace DorlaNix.data.pages;

public partial class SettingsPage : Page
{
    /// <summary>
    /// Playback chain for the current hover sound: the reader decodes the embedded WAV, the channel
    /// applies volume, and the output plays it. Kept as fields so the next hover or the unload
    /// handler can stop and dispose them.
    /// </summary>
    WaveOutEvent? waveOut;
    WaveChannel32? volumeStream;
    WaveFileReader? waveReader;

    /// <summary>
    /// Set to false while a hover sound starts and for 150 ms afterwards, so rapid hovers start at
    /// most one sound per interval.
    /// </summary>
    bool canPlayHoverSound = true;
    /// <summary>
    /// The page's own copy of the persisted flag. The main window keeps a separate copy, and both
    /// are always written together.
    /// </summary>
    bool soundsEnabled = true;

    public SettingsPage()
    {
        InitializeComponent();
        DataContext = ContentHandler.ItemREF;
        Loaded += SettingsPage_Loaded;
        Unloaded += SettingsPage_Unloaded;
    }

    private void SettingsPage_Loaded(object sender, RoutedEventArgs e)
    {
        if (ContentHandler.mainWindow != null && ContentHandler.mainWindow.PortalHeader != null)
        {
            ContentHandler.mainWindow.setHeaderText("Client Settings", "Change game client settings here.");
        }

        ApplyCurrentSettingsState();
    }

    private void SettingsPage_Unloaded(object sender, RoutedEventArgs e)
    {
        DisposeHoverAudio();
    }

    public void ApplyCurrentSettingsState()
    {
        directoryText.Text = ConfigFileVariables.InstallDirectory;
        // Reads the persisted value instead of trusting this page's field, so the page shows the
        // current config each time it loads.
        soundsEnabled = ConfigFileVariables.soundsEnabled;

        if (ContentHandler.mainWindow != null)
        {
            ContentHandler.mainWindow.soundsEnabled = soundsEnabled;
        }

        UpdateSoundToggleUi();
    }

    private void ToggleSounds_Click(object sender, RoutedEventArgs e)
    {
        soundsEnabled = !soundsEnabled;
        ConfigFileVariables.soundsEnabled = soundsEnabled;

        if (ContentHandler.mainWindow != null)
        {
            ContentHandler.mainWindow.soundsEnabled = soundsEnabled;
        }

        // ConfigFileVariables is updated above before this call, so the save writes the new value.
        ConfigManager.SaveConfig();
        UpdateSoundToggleUi();
    }

    private void UpdateSoundToggleUi()
    {
        // Returns early if the named controls have not been created yet.
        if (ToggleSoundButton == null || AudioStatusText == null)
            return;

        ToggleSoundButton.Content = soundsEnabled ? "Sounds: On" : "Sounds: Off";

        if (soundsEnabled)
        {
            AudioStatusText.Text = "Launcher hover sounds are enabled and will play on button hover.";
            ToggleSoundButton.Background = BrushFromHex("#2A6EDB");
            ToggleSoundButton.BorderBrush = BrushFromHex("#4F8EF7");
        }
        else
        {
            AudioStatusText.Text = "Launcher hover sounds are disabled. Button hover audio will stay muted.";
            ToggleSoundButton.Background = BrushFromHex("#5A1822");
            ToggleSoundButton.BorderBrush = BrushFromHex("#9F2D3B");
        }
    }

    public void VerifyFiles_Click(object sender, RoutedEventArgs e)
    {
        if (ContentHandler.mainWindow == null)
        {
            return;
        }

        ContentHandler.mainWindow.VerifyFiles();
    }

    private void OpenDirectory_Click(object sender, RoutedEventArgs e)
    {
        var installDir = ConfigFileVariables.InstallDirectory;

        if (string.IsNullOrWhiteSpace(installDir))
        {
            new SystemMessage("Open Directory", "No install directory is currently set.").ShowDialog();
            return;
        }

        // The path is quoted in the Explorer arguments so that a directory containing spaces is
        // passed as a single argument.
        if (!Directory.Exists(installDir))
        {
            new SystemMessage("Open Directory", "The selected install directory does not exist yet.\n\n" + installDir).ShowDialog();
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "\"" + installDir + "\"",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            new SystemMessage("Open Directory", "Failed to open the install directory.\n\n" + ex.Message).ShowDialog();
        }
    }

    public void ChangeDirectory_Click(object sender, RoutedEventArgs e)
    {
        if (ContentHandler.mainWindow == null)
        {
            return;
        }

        ContentHandler.mainWindow.SelectDirectory();
        // Re-read after the main window's selection so the label shows whatever
        // ConfigFileVariables now holds.
        directoryText.Text = ConfigFileVariables.InstallDirectory;
    }

    private void NewsPage_Click(object sender, RoutedEventArgs e)
    {
        if (ContentHandler.mainWindow == null)
        {
            return;
        }

        ContentHandler.mainWindow.LauncherFrame.Navigate(ContentHandler.mainWindow.newsPage);
        // Started without awaiting, so navigation does not wait for the news to load.
        ContentHandler.mainWindow.newsPage.LoadNewsAsync();
    }

    private void OpenClientSettings_Click(object sender, RoutedEventArgs e)
    {
        // Expects the setup tool at the root of the install directory. If it is missing, the user
        // is told to install the client first.
        string setupPath = Path.Combine(ConfigFileVariables.InstallDirectory, "SWGEmu_Setup.exe");

        if (File.Exists(setupPath))
        {
            using Process startClient = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = setupPath,
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(setupPath)
                },
                EnableRaisingEvents = true
            };

            try
            {
                startClient.Start();
            }
            catch (Exception ex)
            {
                new SystemMessage("Download Required", "Failed to launch Client Settings.\n\n" + ex.Message).ShowDialog();
            }
        }
        else
        {
            new SystemMessage("Download Required", "Failed to launch Client Settings.\n\nYou must install the game client before this feature will work.").ShowDialog();
        }
    }

    /// <summary>
    /// Plays only when the page flag, the main window's flag and the throttle flag all allow it.
    /// Any previous sound is disposed before the new chain is built. The finally block restores the
    /// throttle after the 150 ms delay, or straight away if audio setup throws.
    /// </summary>
    private async void Button_MouseEnter(object sender, MouseEventArgs e)
    {
        if (!soundsEnabled)
            return;

        if (ContentHandler.mainWindow == null || !ContentHandler.mainWindow.soundsEnabled)
        {
            return;
        }

        if (!canPlayHoverSound)
        {
            return;
        }

        canPlayHoverSound = false;

        try
        {
            DisposeHoverAudio();

            var stream = new MemoryStream(DorlaNix.Properties.Resources.ui_rollover);
            waveReader = new WaveFileReader(stream);

            // A volume of 0.15 scales samples to 15 percent of full level.
            volumeStream = new WaveChannel32(waveReader)
            {
                Volume = 0.15f
            };

            waveOut = new WaveOutEvent();
            waveOut.Init(volumeStream);
            waveOut.Play();

            await Task.Delay(150);
        }
        finally
        {
            canPlayHoverSound = true;
        }
    }

    /// <summary>
    /// Stops the output before disposing anything, so playback ends before its source streams are
    /// released. Each field is set to null afterwards, so a second call does nothing.
    /// </summary>
    private void DisposeHoverAudio()
    {
        if (waveOut != null)
        {
            waveOut.Stop();
            waveOut.Dispose();
            waveOut = null;
        }

        if (volumeStream != null)
        {
            volumeStream.Dispose();
            volumeStream = null;
        }

        if (waveReader != null)
        {
            waveReader.Dispose();
            waveReader = null;
        }
    }

    private static Brush BrushFromHex(string hex)
    {
        // A null or non-Brush conversion result becomes a transparent brush.
        return new BrushConverter().ConvertFromString(hex) as Brush ?? Brushes.Transparent;
    }

    public void setVerifyFilesButton(string image)
    {
    }

    public void setSelectDirectoryButton(string image)
    {
    }

    /// <summary>
    /// Ignores the image argument and only re-syncs the toggle button with the current flag.
    /// </summary>
    public void setToggleSoundButton(string image)
    {
        UpdateSoundToggleUi();
    }
}
