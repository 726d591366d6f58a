/*
 * Runs the launcher's main window. On load it reads the config, checks for updates to the launcher
 * and the LaunchPad, polls server status, restores the login session, and works out what the
 * single primary button should do. That button moves between install, update, play, pause and
 * resume, based on three things: whether the client executable exists, whether a patch is pending,
 * and whether ManifestManager reports a running operation. Downloads and patches go through
 * ManifestManager with a Progress callback that copies transfer fields into both the shared view
 * model and ContentHandler.ItemREF, and ManifestManager's state-change event refreshes the buttons
 * on the UI thread. Downloads and game launch need a LauncherSession login, and launching writes a
 * login cfg and starts the client with session values from the launcher API. Closing or minimizing
 * hides the window behind a tray icon, and only a close made after isExit is set really closes it.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Interop;
using System.IO;
using System.Security.Policy;
using System.Net.Http;
using DorlaNix.data;
using System.Media;
using System.Windows.Threading;
using System.Windows.Media;
using System;
using System.Threading.Tasks;
using System.Windows;
using DorlaNix.data.pages;
using DorlaNix.data.main;
using NAudio.Wave;
using DorlaNix.data.auth;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Forms;
using DorlaNix.Properties;
using System.Windows.Controls;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace DorlaNix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static, so the same view model can be reached without a window reference. The
        /// constructor makes it the DataContext, and CreateLauncherProgress writes every progress
        /// report into it.
        /// </summary>
        public static ContentViewModel launcherVM { get; } = new ContentViewModel();

        /// <summary>
        /// Holds the values LoadRuntimeLaunchConfigAsync builds from built-in defaults. Only
        /// ServerAddress and ServerPort can be overridden from staticConfig.json. launchGame reads
        /// CameraZoom and MemorySizeMb.
        /// </summary>
        private sealed class RuntimeLaunchConfig
        {
            public string ServerAddress { get; set; }
            public int ServerPort { get; set; }
            public int CameraZoom { get; set; }
            public int MemorySizeMb { get; set; }
        }

        /// <summary>
        /// Shape of staticConfig.json for Newtonsoft deserialization. With default settings
        /// Newtonsoft matches JSON keys to these property names without regard to case.
        /// </summary>
        private sealed class StaticConfigRoot
        {
            public List<StaticLaunchPadVariable> LaunchPadVariables { get; set; }
        }

        /// <summary>
        /// One entry of the LaunchPadVariables array. LoadRuntimeLaunchConfigAsync reads only the
        /// first entry, and only its serverAddress and serverPort. The other fields are
        /// deserialized but not read in this class.
        /// </summary>
        private sealed class StaticLaunchPadVariable
        {
            public string discord { get; set; }
            public string website { get; set; }
            public string serverAddress { get; set; }
            public int serverPort { get; set; }
            public int serverPingPort { get; set; }
            public string clientWebhostURL { get; set; }
            public string launcherWebhostURL { get; set; }
        }

        /// <summary>
        /// Built in the constructor from embedded WAV resources. They are played only while
        /// soundsEnabled is true: the click plays on the primary button and the update sound plays
        /// when a patch is detected.
        /// </summary>
        public readonly SoundPlayer _clickSound;
        public readonly SoundPlayer _updateSound;
        public readonly SoundPlayer _rollOverSound;

        public WaveStream waveStream;
        /// <summary>
        /// NAudio output chain for the hover sound. Button_MouseEnter stops and disposes all three
        /// objects before building new ones, so at most one rollover sound plays at a time.
        /// </summary>
        private WaveOutEvent waveOut;
        private WaveChannel32 volumeStream;
        private WaveFileReader waveReader;

        public MediaPlayer hoverPlayer = new MediaPlayer();
        /// <summary>
        /// Single page instances are reused for every navigation, so any state a page holds
        /// survives switching away and back.
        /// </summary>
        public NewsPage newsPage = new NewsPage();
        public ProfilePage profilePage = new ProfilePage();
        public SettingsPage settingsPage = new SettingsPage();

        /// <summary>
        /// Cleared while a hover sound starts and set again 150 ms later. Mouse-enter events inside
        /// that window produce no sound.
        /// </summary>
        private bool canPlayHoverSound = true;
        /// <summary>
        /// True when the last manifest check reported a patch. It decides between Update and Play
        /// whenever the client executable exists.
        /// </summary>
        private bool patchUpdatePending = false;
        /// <summary>
        /// Lets updateCheck and RefreshPrimaryActionAsync skip a repeat manifest check. It is reset
        /// when the executable goes missing or a launch fails, so the next refresh checks again.
        /// </summary>
        private bool hasCheckedForPatchUpdate = false;

        /// <summary>
        /// A snapshot taken at construction. OnAppStartOrLoad reads it again after the config is
        /// loaded, since the field initializer runs before LoadConfig.
        /// </summary>
        public bool soundsEnabled = ConfigFileVariables.soundsEnabled;

        private readonly LauncherApiService launcherApiService = new LauncherApiService();

        /// <summary>
        /// Pause and Resume appear only while ManifestManager has an operation running. Install,
        /// Update and Play decide what the primary button does when it is idle.
        /// </summary>
        private enum PrimaryActionState
        {
            Install,
            Update,
            Play,
            Pause,
            Resume
        }

        /// <summary>
        /// Changed only by ApplyPrimaryActionState. PlayInstallUpdate_Click switches on it whenever
        /// no manifest operation is running.
        /// </summary>
        private PrimaryActionState currentPrimaryAction = PrimaryActionState.Install;

        /// <summary>
        /// Window_MouseDown uses this flag and originalBounds together to snap the window back to
        /// the position and size captured at load.
        /// </summary>
        private bool needsRestore = false;
        private Rect originalBounds;

        /// <summary>
        /// The Win32 message sent when the system asks a window for its size limits. WindowProc
        /// answers it.
        /// </summary>
        private const int WM_GETMINMAXINFO = 0x0024;

        /// <summary>
        /// Stays in the tray for the window's lifetime and is disposed only when OnClosing runs
        /// with isExit set.
        /// </summary>
        private System.Windows.Forms.NotifyIcon trayIcon;
        private bool isExit = false;
        public System.Windows.Forms.ToolStripMenuItem activateItem;

        /// <summary>
        /// The pool GetRandomTrayMessage draws from for the balloon shown each time the window
        /// hides to the tray.
        /// </summary>
        private readonly List<string> trayMessages = new List<string>
{
    "Force Cloak Engaged — the LaunchPad is still running in the background.",
    "LaunchPad is cloaked! The LaunchPad is hidden like a smuggler's freighter — still running in the background.",
    "Elvanix Systems Active — the LaunchPad remains operational in the background. Do not alert the Rebels.",
    "Astromech Mode Enabled — the LaunchPad has minimized to tray. All systems remain fully operational.",
    "LaunchPad Slipped into the Cantina — still active in the background. No disintegrations.",
    "Dark Side Protocol Activated — the LaunchPad has vanished into the shadows. It's still running.",
    "Hidden in a Smuggler’s Compartment — Elvanix LaunchPad is running — you just can’t see it.",
    "The Force is strong with this LaunchPad — still powering up behind the scenes.",
    "Hyperdrive set to standby — Elvanix LaunchPad is running silently in the background.",
    "Like a Jedi in meditation — the LaunchPad waits patiently for you to return.",
    "Light Speed activated — the LaunchPad vanished but remains in control.",
    "Elvanix LaunchPad has entered stealth mode — no signs detected on the radar.",
    "Working like a protocol droid in the background — the LaunchPad never sleeps.",
    "The Rebel Alliance won’t find this LaunchPad — it’s cloaked in the system tray.",
    "Yoda: 'Running in background, this LaunchPad is.'",
    "May the LaunchPad be with you — even while minimized."
};



        /// <summary>
        /// Order matters here. InitializeComponent must run before any named control is touched.
        /// ContentHandler.mainWindow is set so other code can reach this window. The
        /// ManifestManager subscription is made before any operation can start.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            DataContext = launcherVM;
            // Each sound wraps an embedded resource byte array in a MemoryStream, so no files are
            // read from disk.
            _updateSound = new SoundPlayer(new MemoryStream(DorlaNix.Properties.Resources.int_select));
            _clickSound = new SoundPlayer(new MemoryStream(DorlaNix.Properties.Resources.ui_button_random));
            _rollOverSound = new SoundPlayer(new MemoryStream(DorlaNix.Properties.Resources.ui_rollover));
            // The heavier startup work waits for Loaded, when the window has its final size and
            // the config can be read.
            Loaded += OnAppStart;
            ContentHandler.mainWindow = this;

            // This handler may be raised from a background operation.
            // ManifestManager_OperationStateChanged moves its work onto the dispatcher before
            // touching controls.
            ManifestManager.OperationStateChanged += ManifestManager_OperationStateChanged;

            launcherVM.DownloadStatus = "Idle";

            trayIcon = new System.Windows.Forms.NotifyIcon();
            var iconStream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/data/img/sf_icon.ico"));
            // A null resource stream falls back to the generic application icon and tells the user
            // with a modal dialog.
            if (iconStream != null)
            {
                using (var stream = iconStream.Stream)
                {
                    trayIcon.Icon = new System.Drawing.Icon(stream);
                    trayIcon.Visible = true;
                }
            }
            else
            {
                trayIcon.Icon = System.Drawing.SystemIcons.Application;
                trayIcon.Visible = true;
                sendSystemMessage("Tray Icon Error", "Could not load tray icon from resources.");
            }
            trayIcon.Visible = true;
            trayIcon.Text = "Elvanix LaunchPad";
            // Double-clicking the icon and the Activate menu item both call ShowMainWindow, which
            // restores a hidden or minimized window.
            trayIcon.DoubleClick += (s, args) => ShowMainWindow();

            trayIcon.ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip();

            activateItem = new System.Windows.Forms.ToolStripMenuItem("Activate LaunchPad", null, (s, e) => ShowMainWindow());
            activateItem.Enabled = true;
            trayIcon.ContextMenuStrip.Items.Add(activateItem);
            trayIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
            // Exit goes through ExitApp, which sets isExit so OnClosing lets the window really
            // close instead of hiding it.
            trayIcon.ContextMenuStrip.Items.Add("Exit", null, (s, e) => { ExitApp(); });
        }

        public void setHeaderText(string headertext, string subheadertext)
        {
            PortalHeader.Text = headertext;
            PortalSubHeader.Text = subheadertext;
        }

        /// <summary>
        /// Works out the button state by priority. A running operation shows Resume or Pause. Next,
        /// a missing install flag or a missing SWGElvanix.exe shows Install, then a pending patch
        /// shows Update, and otherwise the button shows Play. Unlike RefreshPrimaryActionAsync,
        /// this method runs no manifest check and does not write isInstalled.
        /// </summary>
        private void RefreshPrimaryActionButton()
        {
            string exePath = Path.Combine(ConfigFileVariables.InstallDirectory, "SWGElvanix.exe");

            // Checked first, so a paused download keeps showing RESUME even when the executable
            // does not exist yet.
            if (ManifestManager.IsOperationRunning)
            {
                ApplyPrimaryActionState(ManifestManager.IsPaused ? PrimaryActionState.Resume : PrimaryActionState.Pause);
                playInstallUpdateButton.IsEnabled = true;
                return;
            }

            if (!ConfigFileVariables.isInstalled || !File.Exists(exePath))
            {
                ApplyPrimaryActionState(PrimaryActionState.Install);
                playInstallUpdateButton.IsEnabled = true;
                return;
            }

            if (patchUpdatePending)
            {
                ApplyPrimaryActionState(PrimaryActionState.Update);
                playInstallUpdateButton.IsEnabled = true;
                return;
            }

            ApplyPrimaryActionState(PrimaryActionState.Play);
            playInstallUpdateButton.IsEnabled = true;
        }

        /// <summary>
        /// Progress&lt;T&gt; captures the SynchronizationContext current when it is created.
        /// Created on the UI thread, its callback runs there, so the bound properties can be set
        /// directly.
        /// </summary>
        private Progress<ContentViewModel> CreateLauncherProgress()
        {
            return new Progress<ContentViewModel>(item =>
            {
                // Every field is copied into both targets. A new ContentViewModel field reaches
                // neither launcherVM nor ContentHandler.ItemREF unless it is added to both lists.
                launcherVM.FileName = item.FileName;
                launcherVM.FileSize = item.FileSize;
                launcherVM.BytesRemaining = item.BytesRemaining;
                launcherVM.DownloadStatus = item.DownloadStatus;
                launcherVM.TotalBytesToDownload = item.TotalBytesToDownload;
                launcherVM.TotalBytesDownloaded = item.TotalBytesDownloaded;
                launcherVM.DownloadSpeedBytesPerSecond = item.DownloadSpeedBytesPerSecond;
                launcherVM.TransferDetailsVisibility = item.TransferDetailsVisibility;

                ContentHandler.ItemREF.FileName = item.FileName;
                ContentHandler.ItemREF.FileSize = item.FileSize;
                ContentHandler.ItemREF.BytesRemaining = item.BytesRemaining;
                ContentHandler.ItemREF.DownloadStatus = item.DownloadStatus;
                ContentHandler.ItemREF.TotalBytesToDownload = item.TotalBytesToDownload;
                ContentHandler.ItemREF.TotalBytesDownloaded = item.TotalBytesDownloaded;
                ContentHandler.ItemREF.DownloadSpeedBytesPerSecond = item.DownloadSpeedBytesPerSecond;
                ContentHandler.ItemREF.TransferDetailsVisibility = item.TransferDetailsVisibility;
            });
        }

        /// <summary>
        /// Start is enabled only when nothing is running and there is something to fetch. For
        /// example, an installed client with no pending patch leaves Start disabled. Pause, Resume
        /// and Stop follow ManifestManager's own flags.
        /// </summary>
        private void UpdateDownloadControlState()
        {
            bool isBusy = ManifestManager.IsOperationRunning;
            bool hasDownloadTarget = !ConfigFileVariables.isInstalled || patchUpdatePending;

            StartDownloadButton.IsEnabled = !isBusy && hasDownloadTarget;
            PauseDownloadButton.IsEnabled = ManifestManager.CanPause;
            ResumeDownloadButton.IsEnabled = ManifestManager.CanResume;
            StopDownloadButton.IsEnabled = ManifestManager.CanStop;
        }

        /// <summary>
        /// InvokeAsync queues the refresh on the UI thread whichever thread raised the event, and
        /// both calls touch controls.
        /// </summary>
        private async void ManifestManager_OperationStateChanged(object sender, EventArgs e)
        {
            await Dispatcher.InvokeAsync(() =>
            {
                RefreshPrimaryActionButton();
                UpdateDownloadControlState();
            });
        }

        /// <summary>
        /// The status text is set right away, before ManifestManager raises any state change, so
        /// the label responds at once. The button states are then recomputed.
        /// </summary>
        private void PauseDownload_Click(object sender, RoutedEventArgs e)
        {
            ManifestManager.PauseActiveOperation();
            launcherVM.DownloadStatus = "Paused";
            UpdateDownloadControlState();
        }

        private void ResumeDownload_Click(object sender, RoutedEventArgs e)
        {
            ManifestManager.ResumeActiveOperation();
            launcherVM.DownloadStatus = "Downloading";
            UpdateDownloadControlState();
        }

        /// <summary>
        /// Shows "Stopping" at first. When the operation ends, the state-change event recomputes
        /// the buttons.
        /// </summary>
        private void StopDownload_Click(object sender, RoutedEventArgs e)
        {
            ManifestManager.StopActiveOperation();
            launcherVM.DownloadStatus = "Stopping";
            UpdateDownloadControlState();
        }

        /// <summary>
        /// Ignored while an operation runs. An installed client with its executable present and a
        /// pending patch gets the patch. A missing install gets a full download. An installed,
        /// up-to-date client does nothing.
        /// </summary>
        private async void StartDownloadControl_Click(object sender, RoutedEventArgs e)
        {
            if (ManifestManager.IsOperationRunning)
                return;

            string exePath = Path.Combine(ConfigFileVariables.InstallDirectory, "SWGElvanix.exe");

            if (ConfigFileVariables.isInstalled && File.Exists(exePath) && patchUpdatePending)
            {
                await StartPatchUpdate();
                return;
            }

            if (!ConfigFileVariables.isInstalled || !File.Exists(exePath))
            {
                await StartDownload();
                return;
            }
        }

        /// <summary>
        /// Both fields are trimmed, so leading or trailing spaces in the password are not sent. The
        /// button is disabled for the whole request and re-enabled in finally, so a failed or
        /// thrown login cannot leave it disabled.
        /// </summary>
        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            string username = UsernameBox.Text?.Trim() ?? string.Empty;
            string password = PasswordBox.Password?.Trim() ?? string.Empty;
            bool rememberMe = RememberMeCheckBox.IsChecked == true;

            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                LoginStatusText.Text = "Username and password are required.";
                return;
            }

            if (!launcherApiService.IsConfigured)
            {
                LoginStatusText.Text = launcherApiService.ConfigurationMessage;
                return;
            }

            LoginButton.IsEnabled = false;
            LoginStatusText.Text = "Signing in...";

            try
            {
                var result = await launcherApiService.LoginAsync(username, password, rememberMe);
                // Success needs a non-null profile as well as the success flag. Otherwise only the
                // server's message is shown and the session stays unchanged.
                if (result.Success && result.Data?.Profile != null)
                {
                    PasswordBox.Password = string.Empty;
                    LauncherSession.SetProfile(result.Data.Profile);
                    ApplyShellProfile(result.Data.Profile);
                    LoginStatusText.Text = result.Message;
                }
                else
                {
                    LoginStatusText.Text = result.Message;
                }
            }
            catch (Exception ex)
            {
                LoginStatusText.Text = $"Login failed: {ex.Message}";
            }
            finally
            {
                LoginButton.IsEnabled = true;
            }
        }

        private async void LogoutShell_Click(object sender, RoutedEventArgs e)
        {
            // Pauses any running download before the session ends, with a status telling the user
            // to sign in again to continue.
            PauseDownloadForLogout();
            // Logout errors are swallowed, so the local session is cleared and the logged-out
            // shell is shown even if the API call fails.
            try { await launcherApiService.LogoutAsync(); } catch { }

            LauncherSession.Clear();
            PasswordBox.Password = string.Empty;

            LauncherFrame.Navigate(newsPage);
            ShowLoggedOutShell("You have been signed out.");
        }

        /// <summary>
        /// A blank message puts "Sign in to continue." in the secondary account line, while
        /// LoginStatusText shows the message exactly as passed.
        /// </summary>
        private void ShowLoggedOutShell(string message)
        {
            LoginOverlay.Visibility = Visibility.Visible;

            AccountPrimaryText.Text = "Not signed in";
            AccountSecondaryText.Text = string.IsNullOrWhiteSpace(message) ? "Sign in to continue." : message;
            ProfileShellButton.Visibility = Visibility.Collapsed;
            LogoutShellButton.Visibility = Visibility.Collapsed;
            LoginStatusText.Text = message;
        }

        /// <summary>
        /// Hides the login overlay and fills the account panel. The account status counts as
        /// "active" without regard to case, and any other value, including null, shows "Pending
        /// activation". The profile itself must not be null.
        /// </summary>
        private void ApplyShellProfile(AccountProfileData profile)
        {
            LoginOverlay.Visibility = Visibility.Collapsed;

            string accountStatusText = string.Equals(profile.AccountStatus, "active", StringComparison.OrdinalIgnoreCase)
                ? "Active"
                : "Pending activation";

            AccountPrimaryText.Text = profile.Username;
            AccountSecondaryText.Text = $"{MapShellRole(profile.AdminLevel)} • {accountStatusText}";
            ProfileShellButton.Visibility = Visibility.Visible;
            LogoutShellButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Thresholds: 15 or more gives Administrator, 1 to 14 gives Staff, and 0 or less gives
        /// Member. For example, adminLevel 3 gives "Staff".
        /// </summary>
        private static string MapShellRole(int adminLevel)
        {
            if (adminLevel >= 15)
                return "Administrator";
            if (adminLevel > 0)
                return "Staff";
            return "Member";
        }

        /// <summary>
        /// Can end in three ways: the API is not configured, no session could be restored, or a
        /// profile is loaded. After the awaits the code may no longer be on the UI thread, so each
        /// branch updates the title, tray text and shell through the dispatcher.
        /// </summary>
        public async Task RefreshAccountSummaryAsync()
        {
            if (!launcherApiService.IsConfigured)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    ShowLoggedOutShell(launcherApiService.ConfigurationMessage);
                    Title = "Elvanix LaunchPad";
                    if (trayIcon != null)
                        trayIcon.Text = "Elvanix LaunchPad";
                });
                return;
            }

            // Tries to bring back a saved session before the login state is read. The result is
            // taken from LauncherSession rather than from this call's return value.
            await launcherApiService.TryRestoreSessionAsync();

            if (!LauncherSession.IsLoggedIn || LauncherSession.CurrentProfile == null)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    ShowLoggedOutShell("Sign in to continue.");
                    Title = "Elvanix LaunchPad";
                    if (trayIcon != null)
                        trayIcon.Text = "Elvanix LaunchPad";
                });
                return;
            }

            await Dispatcher.InvokeAsync(() =>
            {
                ApplyShellProfile(LauncherSession.CurrentProfile);
                var statusText = string.Equals(LauncherSession.CurrentProfile.AccountStatus, "active", StringComparison.OrdinalIgnoreCase) ? "Active" : "Pending";
                Title = $"Elvanix LaunchPad - {LauncherSession.CurrentProfile.Username} ({statusText})";
                if (trayIcon != null)
                {
                    var trayText = $"Elvanix - {LauncherSession.CurrentProfile.Username}";
                    // The tray text is cut to its first 63 characters so the NotifyIcon text stays
                    // within its length limit, even for long usernames.
                    if (trayText.Length > 63)
                        trayText = trayText.Substring(0, 63);
                    trayIcon.Text = trayText;
                }
            });
        }

        void OnAppStart(object sender, RoutedEventArgs e)
        {
            OnAppStartOrLoad();
        }

        /// <summary>
        /// Loads the variables once, then loops for the window's lifetime every 30 seconds.
        /// OnAppStartOrLoad starts it without awaiting, so the loop runs alongside the rest of
        /// startup.
        /// </summary>
        async Task StartStatusUpdatesAsync()
        {
            var varService = new VariableLoaderService();
            await varService.LoadAndApplyConfigAsync();

            while (true)
            {
                try
                {
                    // A failed status request is only written to the console. The loop goes on,
                    // and the last status stays on screen.
                    var (status, count) = await Status.GetServerStatusAsync();
                    if (launcherVM != null)
                    {
                        // Only the exact string "up" counts as online. Any other value shows
                        // offline.
                        launcherVM.ServerStatus = status == "up" ? "online" : "offline";
                        launcherVM.OnlineCount = count;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[Status Update Error]: {ex.Message}");
                }

                // Not awaited, so each tick starts a news reload and goes straight on to the delay
                // without waiting for it to finish.
                newsPage.LoadNewsAsync();


                await Task.Delay(TimeSpan.FromSeconds(30));
            }
        }

        /// <summary>
        /// Walks up levelsUp parent directories. For example, "C:\A\B\C" with 2 gives "C:\A". It
        /// throws when asked to go above the root, where GetParent returns null.
        /// </summary>
        public static string GetAncestorDirectory(string startPath, int levelsUp)
        {
            string path = startPath;

            for (int i = 0; i < levelsUp; i++)
            {
                var parent = Directory.GetParent(path)?.FullName;
                if (parent == null)
                    throw new InvalidOperationException("Cannot move up beyond root directory.");

                path = parent;
            }

            return path;
        }

        /// <summary>
        /// Compares the last LaunchPad entry in the remote version file with the configured
        /// launchPadVersion. If the remote one is newer and the user agrees, it starts
        /// ElvanixLauncher.exe and shuts down. Every error, including network failures and version
        /// strings that cannot be parsed, is swallowed, so a failed check changes nothing.
        /// </summary>
        public async void CheckForLaunchPadUpdate()
        {
            // The launcher executable is looked up two directory levels above the application base
            // directory.
            var rootDir = LauncherUpdater.GetAncestorDirectory(AppDomain.CurrentDomain.BaseDirectory, 2);
            var launcherPath = Path.Combine(rootDir, "ElvanixLauncher.exe");

            try
            {
                using (HttpClient client = new HttpClient())
                {
                    var remoteJson = await client.GetStringAsync("https://raw.githubusercontent.com/example-owner/launcher-updates/refs/heads/master/data/version.json");
                    var updateData = JsonConvert.DeserializeObject<UpdateFile>(remoteJson);

                    var padEntries = updateData?.LaunchPad;
                    if (padEntries != null && padEntries.Count > 0)
                    {
                        // The last element of the list is taken as the latest, so the remote list
                        // must be in ascending order.
                        var latestPad = padEntries[padEntries.Count - 1];
                        var newVer = new Version(latestPad.Version);
                        var curVer = new Version(ConfigFileVariables.launchPadVersion);

                        // System.Version compares each part as a number. For example, "1.2.10" is
                        // greater than "1.2.9", although a plain string comparison would say
                        // otherwise.
                        if (newVer > curVer)
                        {
                            var result = new SystemMessage("update available", $"A new LaunchPad version ({latestPad.Version}) is available. Restart to apply the update?");
                            result.ShowDialog();
                            if (result.saidOk)
                            {
                                try
                                {
                                    Process.Start(new ProcessStartInfo
                                    {
                                        FileName = launcherPath,
                                        UseShellExecute = true,
                                        WorkingDirectory = Path.GetDirectoryName(launcherPath)
                                    });

                                    // A short pause gives the started launcher time to come up.
                                    // isExit is then set so OnClosing does not turn the shutdown
                                    // into a hide.
                                    await Task.Delay(500);
                                    isExit = true;
                                    Application.Current.Shutdown();
                                }
                                catch (Exception launchEx)
                                {
                                    new SystemMessage("ERROR", "Failed to launch ElvanixLauncher.exe\n\n" + launchEx.Message).ShowDialog();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs here because the native window handle first exists at this point. It installs the
        /// WindowProc hook and rewrites the window style read at index -16 with the 0x00050000 bits
        /// cleared.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var hwnd = new WindowInteropHelper(this).Handle;
            var source = HwndSource.FromHwnd(hwnd);
            source?.AddHook(WindowProc);
            int style = GetWindowLong(hwnd, -16);
            style &= ~0x00050000;
            SetWindowLong(hwnd, -16, style);
        }

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Pins both the minimum and maximum tracking size to the current Width and Height, in
        /// device pixels. Any resize the system still attempts then snaps back to the same size,
        /// e.g. 1200 x 720 for both limits at 100% scaling, 1800 x 1080 at 150%.
        /// </summary>
        private IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_GETMINMAXINFO)
            {
                var mmi = Marshal.PtrToStructure<MINMAXINFO>(lParam);
                var dpi = VisualTreeHelper.GetDpi(this);
                int width = (int)(this.Width * dpi.DpiScaleX);
                int height = (int)(this.Height * dpi.DpiScaleY);
                mmi.ptMinTrackSize.x = width;
                mmi.ptMinTrackSize.y = height;
                mmi.ptMaxTrackSize.x = width;
                mmi.ptMaxTrackSize.y = height;
                Marshal.StructureToPtr(mmi, lParam, true);
                handled = true;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// POINT and MINMAXINFO must keep the native field order and int widths.
        /// Marshal.PtrToStructure and StructureToPtr copy fields by position in a struct's default
        /// sequential layout.
        /// </summary>
        public struct POINT
        {
            public int x;
            public int y;
        }

        public struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        /// <summary>
        /// When the window is at or past the top-left corner (Top and Left both 0 or less) and not
        /// maximized, the next click restores it to the bounds captured at load. For example, a
        /// window dragged to Left -5, Top 0 snaps back.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (Top <= 0 && Left <= 0)
            {
                if (!this.WindowState.Equals(WindowState.Maximized))
                {
                    needsRestore = true;
                }
            }
            if (needsRestore)
            {
                this.Width = originalBounds.Width;
                this.Height = originalBounds.Height;
                this.Left = originalBounds.Left;
                this.Top = originalBounds.Top;
                needsRestore = false;
            }
        }

        /// <summary>
        /// Double-clicks are consumed so they do nothing. DragMove runs only while the left button
        /// is down, because it throws otherwise.
        /// </summary>
        private void DragWindowArea(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                e.Handled = true; // prevents maximize/restore
                return;
            }

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Saves the config before hiding, so settings are kept even if the app is later ended from
        /// outside. It shows a 1500 ms balloon instead of minimizing to the taskbar.
        /// </summary>
        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
            ConfigManager.SaveConfig();
            this.Hide();
            trayIcon.BalloonTipTitle = "Elvanix LaunchPad";
            trayIcon.BalloonTipText = GetRandomTrayMessage();
            trayIcon.ShowBalloonTip(1500);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            ExitApp();
        }

        /// <summary>
        /// Unless isExit is set, the close is cancelled and the window hides to the tray. On a real
        /// exit the tray icon is disposed so it does not stay in the notification area.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!isExit)
            {
                e.Cancel = true;
                this.Hide();
                trayIcon.BalloonTipTitle = "Elvanix LaunchPad";
                trayIcon.BalloonTipText = GetRandomTrayMessage();
                trayIcon.ShowBalloonTip(1500);
                activateItem.Enabled = true;
            }
            else
            {
                trayIcon.Dispose();
            }

            base.OnClosing(e);
        }

        /// <summary>
        /// A minimize from the taskbar or the system menu also hides to the tray. ShowMainWindow
        /// later puts the state back to Normal.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);

            if (this.WindowState == WindowState.Minimized)
            {
                this.Hide();
                trayIcon.BalloonTipTitle = "Elvanix LaunchPad";
                trayIcon.BalloonTipText = GetRandomTrayMessage();
                trayIcon.ShowBalloonTip(1500);
            }
        }

        /// <summary>
        /// Show comes before WindowState and Activate, because a hidden window cannot take focus.
        /// </summary>
        private void ShowMainWindow()
        {
            this.Show();
            this.WindowState = WindowState.Normal;
            this.Activate();
        }

        /// <summary>
        /// isExit is set first, so the Close at the end passes through OnClosing. The logout result
        /// is ignored, and the local session is cleared and the config saved either way.
        /// </summary>
        private async void ExitApp()
        {
            isExit = true;
            try { await launcherApiService.LogoutAsync(); } catch { }
            LauncherSession.Clear();
            PasswordBox.Password = string.Empty;
            ShowLoggedOutShell("You have been signed out.");
            ConfigManager.SaveConfig();
            this.Close();
        }

        private string GetRandomTrayMessage()
        {
            // A new Random is made on each call and picks an index from 0 up to, but not
            // including, the number of messages.
            int index = new Random().Next(trayMessages.Count);
            return trayMessages[index];
        }

        private void SettingsPage_Click(object sender, RoutedEventArgs e)
        {
            LauncherFrame.Navigate(settingsPage);
            setHeaderText("Client Settings", "View and edit client settings here.");
        }

        private void NewsPage_Click(object sender, RoutedEventArgs e)
        {
            LauncherFrame.Navigate(ContentHandler.NewsPageREF);
            setHeaderText("News & Updates", "Latest project updates, patch notes, and announcements.");
        }

        /// <summary>
        /// UseShellExecute lets the operating system open the address with its default handler. A
        /// failure shows a message box.
        /// </summary>
        private void OpenWebsite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var psi = new ProcessStartInfo(LauncherClientVariables.website)
                {
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to open link: " + ex.Message);
            }
        }

        /// <summary>
        /// Logged-out users get the login overlay instead. Otherwise the profile page is refreshed
        /// before navigating, so it opens with current data.
        /// </summary>
        private async void ProfileShell_Click(object sender, RoutedEventArgs e)
        {
            if (!LauncherSession.IsLoggedIn)
            {
                LoginOverlay.Visibility = Visibility.Visible;
                LoginStatusText.Text = "Sign in to view your profile.";
                return;
            }

            await profilePage.RefreshPageAsync();
            LauncherFrame.Navigate(profilePage);
            setHeaderText("Player Profile", "View player account status and stationID here.");
        }

        /// <summary>
        /// Starts the profession calculator from the install directory only if the file exists.
        /// Disposing the Process object after Start does not end the program it started.
        /// </summary>
        private void OpenProfCalc_Click(object sender, RoutedEventArgs e)
        {
            var exePath = Path.Combine(ConfigFileVariables.InstallDirectory, "KSWGProfCalcEditor.exe");

            if (File.Exists(exePath))
            {
                using var profProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = exePath,
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(exePath)
                    },
                    EnableRaisingEvents = true
                };

                try
                {
                    profProcess.Start();
                }
                catch (System.Exception ex)
                {
                    sendSystemMessage("Download Required", $"Failed to launch Profession Calculator.\n\n{ex.Message}");
                }
            }
            else
            {
                sendSystemMessage("Download Required", $"Failed to launch Profession Calculator.\n\nYou must install the game client before this feature will work.");
            }
        }

        /// <summary>
        /// Any logged-out call shows the login overlay with its prompt. showMessage only decides
        /// whether a modal dialog is added on top.
        /// </summary>
        private bool EnsureLoggedInForDownloads(bool showMessage = true)
        {
            if (LauncherSession.IsLoggedIn)
                return true;

            LoginOverlay.Visibility = Visibility.Visible;
            LoginStatusText.Text = "You must be signed in to download or update the client.";

            if (showMessage)
                sendSystemMessage("Sign In Required", "You must be signed in to install, update, or resume downloads.");

            return false;
        }

        /// <summary>
        /// Does nothing when no operation is running, and pauses only an operation that is not
        /// already paused. Either way the status asks the user to sign in again.
        /// </summary>
        private void PauseDownloadForLogout()
        {
            if (!ManifestManager.IsOperationRunning)
                return;

            if (!ManifestManager.IsPaused)
                ManifestManager.PauseActiveOperation();

            launcherVM.DownloadStatus = "Paused - sign in again to continue downloading";
            RefreshPrimaryActionButton();
        }

        public void sendSystemMessage(string title, string msg)
        {
            new SystemMessage(title, msg).ShowDialog();
        }

        /// <summary>
        /// async void, so the 150 ms throttle runs without blocking the UI. The flag is cleared
        /// before any await, so an overlapping mouse-enter sees it already false.
        /// </summary>
        private async void Button_MouseEnter(object sender, MouseEventArgs e)
        {
            if (soundsEnabled)
            {
                if (!canPlayHoverSound)
                    return;

                canPlayHoverSound = false;

                // Dispose previously playing sound
                waveOut?.Stop();
                waveOut?.Dispose();
                volumeStream?.Dispose();
                waveReader?.Dispose();

                // Load and play the requested sound
                var memoryStream = new MemoryStream(DorlaNix.Properties.Resources.ui_rollover);
                // The reader is built over a new MemoryStream of the embedded rollover WAV for
                // each hover. WaveChannel32 then scales the volume to 15%.
                waveReader = new WaveFileReader(memoryStream);

                volumeStream = new WaveChannel32(waveReader)
                {
                    Volume = 0.15f
                };

                waveOut = new WaveOutEvent();
                waveOut.Init(volumeStream);
                waveOut.Play();
                await Task.Delay(150); //Throttle, just music to my ears

                canPlayHoverSound = true;
            }
        }

        private string GetGameExecutablePath()
        {
            return Path.Combine(ConfigFileVariables.InstallDirectory, "SWGElvanix.exe");
        }

        /// <summary>
        /// Any exception is read as "no patch required", so a failed check shows Play rather than
        /// Update.
        /// </summary>
        private async Task<bool> CheckPatchRequiredInternalAsync()
        {
            try
            {
                var progress = CreateLauncherProgress();
                return await ManifestManager.CheckPatchRequired(progress);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Called at startup with (true, false), so the patch check is forced but the update sound
        /// stays silent even if a patch is found. isInstalled is rewritten from the file's
        /// existence every time, and the config is saved on both paths.
        /// </summary>
        private async Task RefreshPrimaryActionAsync(bool runPatchCheck, bool playUpdateSound)
        {
            string exePath = GetGameExecutablePath();
            ConfigFileVariables.isInstalled = File.Exists(exePath);

            // A missing executable clears both patch flags, so the first refresh after a new
            // install runs a fresh check.
            if (!ConfigFileVariables.isInstalled)
            {
                patchUpdatePending = false;
                hasCheckedForPatchUpdate = false;
                ApplyPrimaryActionState(PrimaryActionState.Install);
                ConfigManager.SaveConfig();
                return;
            }

            if (runPatchCheck || !hasCheckedForPatchUpdate)
            {
                bool hadPendingUpdate = patchUpdatePending;
                bool detectedPatch = await CheckPatchRequiredInternalAsync();

                // The sound plays only when a patch is new: pending was false before this check
                // and true after it. A patch that stays pending stays quiet.
                bool wasNewUpdate = (!hadPendingUpdate && detectedPatch);

                patchUpdatePending = detectedPatch;
                hasCheckedForPatchUpdate = true;

                if (wasNewUpdate && playUpdateSound)
                {
                    if (soundsEnabled)
                        _updateSound.Play();
                }
            }

            ApplyPrimaryActionState(patchUpdatePending ? PrimaryActionState.Update : PrimaryActionState.Play);
            ConfigManager.SaveConfig();
        }

        /// <summary>
        /// Records the action, then re-evaluates the download controls, since whether Start is
        /// enabled depends on the same flags. Play, and any value without its own case, falls to
        /// the default label.
        /// </summary>
        private void ApplyPrimaryActionState(PrimaryActionState action)
        {
            currentPrimaryAction = action;
            UpdateDownloadControlState();

            switch (action)
            {
                case PrimaryActionState.Install:
                    playInstallUpdateButton.Content = "INSTALL";
                    break;
                case PrimaryActionState.Update:
                    playInstallUpdateButton.Content = "UPDATE";
                    break;
                case PrimaryActionState.Pause:
                    playInstallUpdateButton.Content = "PAUSE";
                    break;
                case PrimaryActionState.Resume:
                    playInstallUpdateButton.Content = "RESUME";
                    break;
                default:
                    playInstallUpdateButton.Content = "PLAY";
                    break;
            }
        }

        /// <summary>
        /// Config is initialized and loaded before anything reads ConfigFileVariables. The update
        /// checks, news load, status loop and setLoginConfig all start without being awaited and
        /// run alongside. The account refresh is awaited before the primary-action refresh.
        /// </summary>
        public async void OnAppStartOrLoad()
        {
            ConfigManager.InitializeConfig();
            ConfigManager.LoadConfig();
            CheckForLaunchPadUpdate();
            LauncherUpdateCheck();
            this.soundsEnabled = ConfigFileVariables.soundsEnabled;
            VersionTextBlock.Text = ConfigFileVariables.launchPadVersion ?? "";

            newsPage.LoadNewsAsync();
            StartStatusUpdatesAsync();

            // Caps the maximum size at the laid-out size, alongside the WM_GETMINMAXINFO hook that
            // pins the size.
            MaxHeight = Height;
            MaxWidth = Width;

            // The bounds captured here are what Window_MouseDown restores when the window is found
            // at the top-left corner.
            originalBounds = new Rect(Left, Top, Width, Height);
            LauncherFrame.Navigate(newsPage);

            settingsPage.directoryText.Text = ConfigFileVariables.InstallDirectory;

            setLoginConfig();
            await RefreshAccountSummaryAsync();
            await RefreshPrimaryActionAsync(true, false);
        }

        /// <summary>
        /// Compares the version reported by LauncherUpdater with the configured launcherVersion.
        /// When the update is newer and ElvanixLauncher.exe is absent two levels above the base
        /// directory, the update is downloaded and applied.
        /// </summary>
        public async void LauncherUpdateCheck()
        {
            bool needsUpdate = false;
            var rootDir = LauncherUpdater.GetAncestorDirectory(AppDomain.CurrentDomain.BaseDirectory, 2);
            var exePath = System.IO.Path.Combine(rootDir, "ElvanixLauncher.exe");
            // The config is read again after this await, before comparing, so the launcherVersion
            // used is the one on disk at that moment.
            UpdateEntry updateInfo = await LauncherUpdater.CheckForUpdater();

            if (updateInfo != null)
            {
                ConfigManager.LoadConfig();
                var newVer = new Version(updateInfo.Version);
                var curVer = new Version(ConfigFileVariables.launcherVersion);
                if (newVer > curVer)
                {
                    if (System.IO.File.Exists(exePath))
                    {
                        if (updateInfo != null && needsUpdate)
                        {
                            await LauncherUpdater.DownloadAndApplyUpdate(updateInfo.UpdateUrl);
                            needsUpdate = false;
                            ConfigFileVariables.launcherVersion = updateInfo.Version;
                            ConfigManager.SaveConfig();
                        }
                    }
                    else if (!System.IO.File.Exists(exePath) && updateInfo != null)
                    {
                        await LauncherUpdater.DownloadAndApplyUpdate(updateInfo.UpdateUrl);
                        needsUpdate = false;
                    }
                }
            }
        }

        /// <summary>
        /// Verifies files with progress shown on the settings page. A null view model is passed
        /// here, while StartDownload passes launcherVM. After verifying, it re-checks for a patch
        /// and records whether the executable exists.
        /// </summary>
        public async void VerifyFiles()
        {
            enableButtons(false);
            try
            {
                LauncherFrame.Navigate(settingsPage);
                var progress = CreateLauncherProgress();
                await ManifestManager.CheckAndUpdateFiles(progress, null);
                patchUpdatePending = await ManifestManager.CheckPatchRequired(progress);
                hasCheckedForPatchUpdate = true;
                ConfigFileVariables.isInstalled = File.Exists(GetGameExecutablePath());
                ConfigManager.SaveConfig();
            }
            finally
            {
                enableButtons(true);
            }
            // Update wins over Play, and Play needs the executable. For example, a verify that
            // finds no executable and no patch ends on Install.
            ApplyPrimaryActionState(patchUpdatePending ? PrimaryActionState.Update : ConfigFileVariables.isInstalled ? PrimaryActionState.Play : PrimaryActionState.Install);
        }

        /// <summary>
        /// A blank directory returns false without touching the file system. Otherwise only the
        /// presence of SWGElvanix.exe counts.
        /// </summary>
        private bool DirectoryHasPlayableClient(string installDirectory)
        {
            if (string.IsNullOrWhiteSpace(installDirectory))
                return false;

            string exePath = Path.Combine(installDirectory, "SWGElvanix.exe");
            return File.Exists(exePath);
        }

        /// <summary>
        /// Cancelling the dialog falls back to a "Elvanix" folder under the application base
        /// directory. Either way isInstalled reflects whether the client executable exists there.
        /// The buttons are re-enabled in finally even if the dialog throws.
        /// </summary>
        public void SelectDirectory()
        {
            enableButtons(false);
            try
            {
                using (var dialog = new FolderBrowserDialog())
                {
                    dialog.Description = "Select your Elvanix installation directory";
                    dialog.ShowNewFolderButton = true;

                    // Either branch sets isDirectorySet, so a cancelled dialog still counts as a
                    // chosen directory.
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        ConfigFileVariables.InstallDirectory = dialog.SelectedPath;
                        ConfigFileVariables.isDirectorySet = true;

                        ConfigFileVariables.isInstalled = DirectoryHasPlayableClient(ConfigFileVariables.InstallDirectory);

                        if (ConfigFileVariables.isInstalled)
                        {
                            new SystemMessage(
                                "Elvanix Directory",
                                $"Elvanix install directory set to:\n{ConfigFileVariables.InstallDirectory}\n\nGame executable found. Try verify files to correct any missing file errors."
                            ).ShowDialog();
                        }
                        else
                        {
                            new SystemMessage(
                                "Elvanix Directory",
                                $"Elvanix install directory set to:\n{ConfigFileVariables.InstallDirectory}\n\nNo game executable was found in this folder. Click 'Install Button' to install missing files."
                            ).ShowDialog();
                        }
                    }
                    else
                    {
                        ConfigFileVariables.InstallDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Elvanix");
                        ConfigFileVariables.isDirectorySet = true;
                        ConfigFileVariables.isInstalled = DirectoryHasPlayableClient(ConfigFileVariables.InstallDirectory);

                        new SystemMessage(
                            "Elvanix Directory",
                            $"No directory selected. Defaulting to local folder:\n{ConfigFileVariables.InstallDirectory}"
                        ).ShowDialog();
                    }
                }

                settingsPage.directoryText.Text = ConfigFileVariables.InstallDirectory;
                ConfigManager.SaveConfig();
                // Works out the button label after saving, using the isInstalled value
                // setButtonCheck writes again from the file system.
                setPlayInstallUpdateButton(setButtonCheck());
            }
            finally
            {
                enableButtons(true);
            }
        }

        /// <summary>
        /// Returns a key that setPlayInstallUpdateButton maps to a state. A missing executable
        /// gives "installButton". Otherwise "launchButton" is returned when no patch is pending and
        /// "updateButton" when one is. It also rewrites isInstalled as a side effect.
        /// </summary>
        public string setButtonCheck()
        {
            string exePath = GetGameExecutablePath();
            ConfigFileVariables.isInstalled = File.Exists(exePath);

            if (!ConfigFileVariables.isInstalled)
                return "installButton";

            if (!patchUpdatePending)
                return "launchButton";

            return "updateButton";
        }

        /// <summary>
        /// Matching ignores case, and any unknown string, including null, falls through to Install.
        /// </summary>
        public void setPlayInstallUpdateButton(string image)
        {
            if (string.Equals(image, "updateButton", StringComparison.OrdinalIgnoreCase))
            {
                ApplyPrimaryActionState(PrimaryActionState.Update);
                return;
            }

            if (string.Equals(image, "launchButton", StringComparison.OrdinalIgnoreCase))
            {
                ApplyPrimaryActionState(PrimaryActionState.Play);
                return;
            }

            ApplyPrimaryActionState(PrimaryActionState.Install);
        }

        /// <summary>
        /// The checks run in order: login, executable present, runtime config, game session, then a
        /// complete session package. A failed check shows a dialog and returns without starting
        /// anything. The login server address and port come from the session, not from
        /// RuntimeLaunchConfig.
        /// </summary>
        public async Task launchGame(string exePath)
        {
            if (!LauncherSession.IsLoggedIn)
            {
                MessageBox.Show(
                    "You must be logged into the launcher before starting the game.",
                    "Launch Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
                return;
            }

            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
            {
                MessageBox.Show(
                    "Game executable was not found.\n\n" + exePath,
                    "Launch Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
                return;
            }

            try
            {
                var runtimeConfig = await LoadRuntimeLaunchConfigAsync();

                var sessionEnvelope = await launcherApiService.GetGameSessionAsync();
                if (!sessionEnvelope.Success || sessionEnvelope.Data == null)
                {
                    MessageBox.Show(
                        string.IsNullOrWhiteSpace(sessionEnvelope.Message)
                            ? "Failed to get a game session from the launcher API."
                            : sessionEnvelope.Message,
                        "Launch Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                    return;
                }

                var session = sessionEnvelope.Data;

                if (session.ClientGame == null || session.Station == null || session.SwgClient == null)
                {
                    MessageBox.Show(
                        "The launcher API did not return a complete runtime launch package.",
                        "Launch Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                    return;
                }

                // Beyond non-null sections, the client ID, session ID and login address must not
                // be blank, and the port must be positive. Any miss aborts before the cfg file is
                // written.
                if (string.IsNullOrWhiteSpace(session.ClientGame.LoginClientID) ||
                    string.IsNullOrWhiteSpace(session.Station.SessionId) ||
                    string.IsNullOrWhiteSpace(session.ClientGame.LoginServerAddress0) ||
                    session.ClientGame.LoginServerPort0 <= 0)
                {
                    MessageBox.Show(
                        "The launcher API returned incomplete login/runtime values.",
                        "Launch Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                    return;
                }

                string workingDirectory = ConfigFileVariables.InstallDirectory;
                string configFilePath = Path.Combine(workingDirectory, "swgemu_login.cfg");

                string configContents =
    "[ClientGame]\r\n" +
    "loginServerAddress0=" + session.ClientGame.LoginServerAddress0 + "\r\n" +
    "loginServerPort0=" + session.ClientGame.LoginServerPort0.ToString() + "\r\n" +
    "freeChaseCameraMaximumZoom=" + runtimeConfig.CameraZoom.ToString();

                // Overwrites swgemu_login.cfg on every launch. It is written as UTF-8 without a
                // byte-order mark, so the file starts directly with the [ClientGame] header.
                File.WriteAllText(configFilePath, configContents, new System.Text.UTF8Encoding(false));

                // Each section is "-s", a section name, then key=value pairs. Some list entries
                // hold two pairs joined by a space. With address h, port 1 and client ID c, the
                // ClientGame part joins to "-s ClientGame loginServerAddress0=h loginServerPort0=1
                // loginClientID=c".
                var argsList = new List<string>
{
    "--",
    "-s",
    "ClientGame",
        "loginServerAddress0=" + session.ClientGame.LoginServerAddress0,
        "loginServerPort0=" + session.ClientGame.LoginServerPort0.ToString() + " loginClientID=" + session.ClientGame.LoginClientID,
    "-s",
    "Station",
    "subscriptionFeatures=" + session.Station.SubscriptionFeatures.ToString() +
    " gameFeatures=" + session.Station.GameFeatures.ToString() +
    " sessionId=" + session.Station.SessionId,
    "-s",
    "SwgClient",
    "allowMultipleInstances=" + (session.SwgClient.AllowMultipleInstances ? "true" : "false")
};

                string arguments = string.Join(" ", argsList);

                // Redirecting output requires UseShellExecute to be false. The client starts with
                // the install directory as its working directory, where the cfg was just written.
                var startInfo = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = arguments,
                    WorkingDirectory = workingDirectory,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };

                // Set only for a positive size. With the defaults from
                // LoadRuntimeLaunchConfigAsync this is 4096, so the variable is always passed.
                if (runtimeConfig.MemorySizeMb > 0)
                {
                    startInfo.EnvironmentVariables["SWGCLIENT_MEMORY_SIZE_MB"] = runtimeConfig.MemorySizeMb.ToString();
                }

                using (var gameProcess = new Process())
                {
                    gameProcess.StartInfo = startInfo;
                    gameProcess.EnableRaisingEvents = true;
                    gameProcess.Start();
                    // Both streams are read from right after start, so a client that writes a lot
                    // of output cannot block on a full pipe.
                    var stdOutTask = gameProcess.StandardOutput.ReadToEndAsync();
                    var stdErrTask = gameProcess.StandardError.ReadToEndAsync();

                    // After 1.5 s, a client that has already exited is treated as a failed start
                    // and its output is shown. A client still running at that point is left alone,
                    // and disposing the Process object at the end of the using block does not end
                    // it; its output is still read to the end, so the pipes never fill or close.
                    await Task.Delay(1500);

                    if (gameProcess.HasExited)
                    {
                        string stdOut = string.Empty;
                        string stdErr = string.Empty;

                        try
                        {
                            stdOut = await stdOutTask;
                        }
                        catch
                        {
                        }

                        try
                        {
                            stdErr = await stdErrTask;
                        }
                        catch
                        {
                        }

                        MessageBox.Show(
                            "The client exited immediately.\n\n" +
                            "Exit Code: " + gameProcess.ExitCode.ToString() + "\n\n" +
                            "STDOUT:\n" + stdOut + "\n\n" +
                            "STDERR:\n" + stdErr + "\n\n" +
                            "ARGS:\n" + startInfo.Arguments,
                            "Launch Debug",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning
                        );
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Failed to launch game.\n\n" + ex.Message,
                    "Launch Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );

                // Any exception in the launch path, including a failed session request or cfg
                // write, marks the client as not installed, clears the patch flags and shows
                // Install.
                ConfigFileVariables.isInstalled = false;
                patchUpdatePending = false;
                hasCheckedForPatchUpdate = false;
                ConfigManager.SaveConfig();

                ApplyPrimaryActionState(PrimaryActionState.Install);
            }
        }

        /// <summary>
        /// Starts from built-in defaults and overrides only serverAddress and serverPort from the
        /// first entry in staticConfig.json. A missing file or a parse error returns the defaults.
        /// CameraZoom stays 8 and MemorySizeMb stays 4096 on every path.
        /// </summary>
        private async Task<RuntimeLaunchConfig> LoadRuntimeLaunchConfigAsync()
        {
            var result = new RuntimeLaunchConfig
            {
                ServerAddress = "login.game-server.example",
                ServerPort = 44553,
                CameraZoom = 8,
                MemorySizeMb = 4096
            };

            var staticConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "staticConfig.json");
            if (!File.Exists(staticConfigPath))
                return result;

            try
            {
                var json = await File.ReadAllTextAsync(staticConfigPath);
                var root = JsonConvert.DeserializeObject<StaticConfigRoot>(json);
                var variables = root?.LaunchPadVariables;
                var variable = variables != null
                ? variables.FirstOrDefault()
                : null;

                if (variable != null)
                {
                    // A blank address leaves the default in place, and so does a port of 0 or
                    // less, so a partly filled entry overrides only its valid fields.
                    if (!string.IsNullOrWhiteSpace(variable.serverAddress))
                        result.ServerAddress = variable.serverAddress;

                    if (variable.serverPort > 0)
                        result.ServerPort = variable.serverPort;
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Disables the primary button for three seconds and applies the current state before and
        /// after, so the label stays the same throughout.
        /// </summary>
        public async Task launchButtonSettings()
        {
            playInstallUpdateButton.IsEnabled = false;
            ApplyPrimaryActionState(currentPrimaryAction);
            await Task.Delay(TimeSpan.FromSeconds(3));
            playInstallUpdateButton.IsEnabled = true;
            ApplyPrimaryActionState(currentPrimaryAction);
        }

        /// <summary>
        /// Uses reflection to copy the password into a writable Password property on the
        /// DataContext, if it has one. When there is no DataContext or no such property, nothing
        /// happens.
        /// </summary>
        private void LoginPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            var pwd = sender as PasswordBox;
            if (pwd == null) return;
            var dc = this.DataContext;
            if (dc == null) return;
            var prop = dc.GetType().GetProperty("Password");
            if (prop != null && prop.CanWrite)
            {
                prop.SetValue(dc, pwd.Password);
            }
        }

        /// <summary>
        /// While an operation runs, the button toggles it: resuming needs a login, pausing does
        /// not. Otherwise it does what currentPrimaryAction says: a full download, a patch update,
        /// or a game launch.
        /// </summary>
        public async void PlayInstallUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (soundsEnabled)
                _clickSound.Play();

            if (ManifestManager.IsOperationRunning)
            {
                if (ManifestManager.IsPaused)
                {
                    if (!EnsureLoggedInForDownloads(true))
                    {
                        launcherVM.DownloadStatus = "Paused - sign in to continue downloading";
                        RefreshPrimaryActionButton();
                        return;
                    }

                    ManifestManager.ResumeActiveOperation();
                }
                else
                {
                    ManifestManager.PauseActiveOperation();
                }

                RefreshPrimaryActionButton();
                return;
            }

            switch (currentPrimaryAction)
            {
                case PrimaryActionState.Install:
                    await StartDownload();
                    break;

                case PrimaryActionState.Update:
                    await StartPatchUpdate();
                    break;

                default:
                    string exePath = Path.Combine(ConfigFileVariables.InstallDirectory, "SWGElvanix.exe");
                    // The button stays disabled during the launch and for three seconds after it,
                    // even when launchGame fails, so repeated clicks in that time cannot start
                    // another launch. RefreshPrimaryActionButton then recomputes the label.
                    playInstallUpdateButton.IsEnabled = false;

                    try
                    {
                        await launchGame(exePath);
                    }
                    finally
                    {
                        await Task.Delay(TimeSpan.FromSeconds(3));
                        playInstallUpdateButton.IsEnabled = true;
                        RefreshPrimaryActionButton();
                    }
                    break;
            }
        }

        /// <summary>
        /// Throws instead of showing dialogs. It needs a username and session ID, writes them to
        /// user.cfg in the install directory, and then calls launchGame, which asks the API for its
        /// own session.
        /// </summary>
        public async Task LaunchGameWithSessionAsync(string exePath)
        {
            if (!LauncherSession.IsLoggedIn)
                throw new InvalidOperationException("You must be logged into the launcher first.");

            var sessionEnvelope = await launcherApiService.GetGameSessionAsync();
            if (!sessionEnvelope.Success || sessionEnvelope.Data == null)
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(sessionEnvelope.Message) ? "Failed to create game session." : sessionEnvelope.Message);

            var session = sessionEnvelope.Data;

            if (string.IsNullOrWhiteSpace(session.Username) || string.IsNullOrWhiteSpace(session.SessionId))
                throw new InvalidOperationException("The launcher API returned an incomplete game session.");

            string userCfgPath = Path.Combine(ConfigFileVariables.InstallDirectory, "user.cfg");
            UserCfgSessionWriter.WriteLauncherSession(userCfgPath, session.Username, session.SessionId);

            await launchGame(exePath);
        }

        /// <summary>
        /// Only the two settings buttons follow enable. The primary button is enabled either way,
        /// and RefreshPrimaryActionButton then recomputes its label and state.
        /// </summary>
        public void enableButtons(bool enable)
        {
            playInstallUpdateButton.IsEnabled = true;
            settingsPage.VerifyFilesButton.IsEnabled = enable;
            settingsPage.SelectDirectoryButton.IsEnabled = enable;
            settingsPage.setSelectDirectoryButton("changeDirButton");
            settingsPage.setVerifyFilesButton("verifyButton");
            RefreshPrimaryActionButton();
        }

        /// <summary>
        /// Needs a login and no running operation. The settings buttons stay disabled while files
        /// are fetched and are re-enabled in finally, even if the download throws.
        /// </summary>
        public async Task StartDownload()
        {
            if (!EnsureLoggedInForDownloads(true))
            {
                RefreshPrimaryActionButton();
                return;
            }

            if (ManifestManager.IsOperationRunning)
            {
                RefreshPrimaryActionButton();
                return;
            }

            settingsPage.VerifyFilesButton.IsEnabled = false;
            settingsPage.SelectDirectoryButton.IsEnabled = false;
            RefreshPrimaryActionButton();

            var progress = CreateLauncherProgress();

            try
            {
                await ManifestManager.CheckAndUpdateFiles(progress, launcherVM);
                // A patch check runs right after the full download, so a finished install can
                // still show Update.
                patchUpdatePending = await ManifestManager.CheckPatchRequired(progress);
                hasCheckedForPatchUpdate = true;
            }
            finally
            {
                settingsPage.VerifyFilesButton.IsEnabled = true;
                settingsPage.SelectDirectoryButton.IsEnabled = true;
                RefreshPrimaryActionButton();
            }
        }

        /// <summary>
        /// Without force, a check already made is reused and only the button is refreshed. A patch
        /// counts as pending only if the client is marked installed. The update sound plays
        /// whenever a patch is pending, not only when it first appears.
        /// </summary>
        public async Task updateCheck(bool force = false)
        {
            if (hasCheckedForPatchUpdate && !force)
            {
                RefreshPrimaryActionButton();
                return;
            }

            var progress = CreateLauncherProgress();
            bool patchRequired = await ManifestManager.CheckPatchRequired(progress);
            patchUpdatePending = patchRequired && ConfigFileVariables.isInstalled;
            hasCheckedForPatchUpdate = true;

            if (patchUpdatePending && soundsEnabled)
                _updateSound.Play();

            RefreshPrimaryActionButton();
        }

        /// <summary>
        /// Has the same login and busy guards as StartDownload. The flags are changed only after
        /// RunPatchUpdate returns. If it throws, installed and pending keep their old values, and
        /// the exception continues past the finally.
        /// </summary>
        public async Task StartPatchUpdate()
        {
            if (!EnsureLoggedInForDownloads(true))
            {
                RefreshPrimaryActionButton();
                return;
            }

            if (ManifestManager.IsOperationRunning)
            {
                RefreshPrimaryActionButton();
                return;
            }

            settingsPage.VerifyFilesButton.IsEnabled = false;
            settingsPage.SelectDirectoryButton.IsEnabled = false;
            RefreshPrimaryActionButton();

            var progress = CreateLauncherProgress();

            try
            {
                await ManifestManager.RunPatchUpdate(progress, launcherVM);
                settingsPage.FileStatus.Text = "";
                // A finished patch marks the client installed and clears the pending patch, then
                // saves the config so the next start begins in the Play state.
                ConfigFileVariables.isInstalled = true;
                patchUpdatePending = false;
                hasCheckedForPatchUpdate = true;
                ConfigManager.SaveConfig();
            }
            finally
            {
                settingsPage.VerifyFilesButton.IsEnabled = true;
                settingsPage.SelectDirectoryButton.IsEnabled = true;
                RefreshPrimaryActionButton();
            }
        }

        /// <summary>
        /// async void, started without awaiting from OnAppStartOrLoad. It loads the variables, then
        /// updates the login server address in the install directory's swgemu_login.cfg, but only
        /// when that file already exists. launchGame rewrites the same file on each launch.
        /// </summary>
        public async void setLoginConfig()
        {
            var loader = new VariableLoaderService();
            await loader.LoadAndApplyConfigAsync();

            string loginConfigPath = System.IO.Path.Combine(ConfigFileVariables.InstallDirectory, "swgemu_login.cfg");

            if (System.IO.File.Exists(loginConfigPath))
            {
                ConfigManager.UpdateLoginServerAddress(loginConfigPath);
            }
        }
    }
}
