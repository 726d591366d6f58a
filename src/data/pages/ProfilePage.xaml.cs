/*
 * Drives the account page. On load and on refresh it tries to restore a saved session through
 * LauncherApiService, fetches the current profile, and switches between a signed-out panel and a
 * signed-in panel. Sign-in, refresh and logout all update the shared LauncherSession state and
 * then call NotifyShellAsync, so the main window's account summary is rebuilt from the same state.
 * ApplyProfile and ShowLoggedOut each set the same headings, fields, badges and summary, so
 * whichever ran last defines what the page shows. MapRole, GetPortalAccessText and SetRoleVisuals
 * all split admin levels at the same points: above 0, and at least 15.
 */
using DorlaNix.data.auth;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorlaNix.data.pages
{
    /// <summary>
    /// Interaction logic for ProfilePage.xaml
    /// </summary>
    public partial class ProfilePage : Page
    {
        /// <summary>
        /// One service instance per page. It serves the configuration check, session restore,
        /// profile fetch, login and logout.
        /// </summary>
        private readonly LauncherApiService _apiService = new LauncherApiService();

        public ProfilePage()
        {
            InitializeComponent();
            // Hooked to Loaded rather than called here. WPF raises Loaded each time the page
            // enters the visual tree, so the profile is fetched again after navigating back to it.
            Loaded += ProfilePage_Loaded;
        }

        private async void ProfilePage_Loaded(object sender, RoutedEventArgs e)
        {
            await RefreshPageAsync();
        }

        /// <summary>
        /// Decides the page state in a fixed order: configuration first, then the restored session
        /// token, then a live profile fetch. Every failure path shows the signed-out panel and
        /// still notifies the shell, so the main window never keeps an outdated summary.
        /// </summary>
        public async System.Threading.Tasks.Task RefreshPageAsync()
        {
            if (!_apiService.IsConfigured)
            {
                ShowLoggedOut(_apiService.ConfigurationMessage);
                await NotifyShellAsync();
                return;
            }

            // Awaited before the token check so that HasToken sees whatever session this call
            // restores.
            await _apiService.TryRestoreSessionAsync();

            if (!LauncherSession.HasToken)
            {
                ShowLoggedOut("Sign in to view your Elvanix account information.");
                await NotifyShellAsync();
                return;
            }

            var result = await _apiService.GetCurrentProfileAsync();

            if (!result.Success || result.Data == null)
            {
                // A failed fetch while a token is present clears the session, so the token that
                // led to the failure is not kept for the next refresh.
                LauncherSession.Clear();
                ShowLoggedOut(result.Message);
                await NotifyShellAsync();
                return;
            }

            LauncherSession.SetProfile(result.Data);
            ApplyProfile(result.Data);
            // ApplyProfile makes the banner visible, so it must run before this line. Collapsing
            // the banner here hides it only on the refresh path; a fresh sign-in leaves it showing
            // the login message.
            ProfileStatusBanner.Visibility = Visibility.Collapsed;
            ProfileStatusText.Text = "Account information loaded.";
            await NotifyShellAsync();
        }

        private async void SignIn_Click(object sender, RoutedEventArgs e)
        {
            // Both inputs are trimmed before the emptiness check, so whitespace-only input is
            // rejected here without a network call.
            var username = UsernameTextBox.Text?.Trim() ?? string.Empty;
            var password = PasswordTextBox.Password?.Trim() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                ProfileStatusText.Text = "Username and password are required.";
                return;
            }

            ProfileStatusText.Text = "Signing in...";

            var result = await _apiService.LoginAsync(username, password, false);

            // A successful result is not enough: the profile object is required because it feeds
            // both LauncherSession and ApplyProfile.
            if (!result.Success || result.Data == null || result.Data.Profile == null)
            {
                ProfileStatusText.Text = result.Message;
                return;
            }

            // The password is cleared only after a successful login. On failure it stays in the
            // box for a retry.
            PasswordTextBox.Password = string.Empty;
            LauncherSession.SetProfile(result.Data.Profile);
            ApplyProfile(result.Data.Profile);
            ProfileStatusText.Text = result.Message;
            await NotifyShellAsync();
        }

        private async void RefreshProfile_Click(object sender, RoutedEventArgs e)
        {
            await RefreshPageAsync();
        }

        private async void Logout_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await _apiService.LogoutAsync();
            }
            catch
            {
                // Ignore remote logout errors in the UI. Local data is still cleared.
            }

            // Runs whether or not the remote call threw, so the local session and the UI always
            // end up signed out.
            LauncherSession.Clear();
            PasswordTextBox.Password = string.Empty;
            ShowLoggedOut("You have been signed out.");
            await NotifyShellAsync();
        }

        private void OpenWebsite_Click(object sender, RoutedEventArgs e)
        {
            // When the API is not configured an empty URL is passed, and OpenExternalUrl returns
            // without opening anything.
            OpenExternalUrl(_apiService.IsConfigured ? LauncherApiSettings.Load().WebsiteUrl : string.Empty);
        }

        private void OpenRegister_Click(object sender, RoutedEventArgs e)
        {
            var settings = LauncherApiSettings.Load();
            // Falls back to the website address when no register URL is set. If both are blank,
            // nothing opens.
            OpenExternalUrl(!string.IsNullOrWhiteSpace(settings.RegisterUrl) ? settings.RegisterUrl : settings.WebsiteUrl);
        }

        /// <summary>
        /// Resets every account field to placeholder text and every badge to its signed-out look,
        /// so no earlier user's details stay visible. A blank message from any caller falls back to
        /// the default sign-in prompt.
        /// </summary>
        private void ShowLoggedOut(string message)
        {
            ProfileStatusBanner.Visibility = Visibility.Visible;
            LoggedOutPanel.Visibility = Visibility.Visible;
            LoggedInPanel.Visibility = Visibility.Collapsed;
            ProfileStatusText.Text = string.IsNullOrWhiteSpace(message)
                ? "Sign in to view your Elvanix account information."
                : message;

            WelcomeHeadingText.Text = "Welcome back";
            ProfileUsernameText.Text = "Not set";
            ProfileEmailText.Text = "Not set";
            ProfileStationIdText.Text = "Not set";
            PortalAccessText.Text = "Sign in to access member services.";
            GameStatusBadgeText.Text = "GAME ACCOUNT: OFFLINE";
            RoleBadgeText.Text = "ROLE: GUEST";
            AccountSummaryTitleText.Text = "Sign in to load account access details.";
            AccountSummaryBodyText.Text = "Your website access, activation state, and station account details will appear here after sign-in.";

            SetGameAccountVisuals(false);
            // Level 0 takes the member branch, so a signed-out page uses the same role badge
            // colours as a plain member.
            SetRoleVisuals(0);
            SetSummaryVisuals(false);
        }

        /// <summary>
        /// A blank username, email or station ID each shows as "Not set". The account counts as
        /// active only when AccountStatus equals "active" ignoring case; any other value, including
        /// null, shows as pending. For example, "ACTIVE" is active, while "activated" is pending.
        /// </summary>
        private void ApplyProfile(AccountProfileData profile)
        {
            var username = string.IsNullOrWhiteSpace(profile.Username) ? "Not set" : profile.Username;
            var email = string.IsNullOrWhiteSpace(profile.Email) ? "Not set" : profile.Email;
            var stationId = string.IsNullOrWhiteSpace(profile.StationId) ? "Not set" : profile.StationId;
            var roleText = MapRole(profile.AdminLevel);
            var isActive = string.Equals(profile.AccountStatus, "active", StringComparison.OrdinalIgnoreCase);

            ProfileStatusBanner.Visibility = Visibility.Visible;
            LoggedOutPanel.Visibility = Visibility.Collapsed;
            LoggedInPanel.Visibility = Visibility.Visible;

            WelcomeHeadingText.Text = "Welcome back, " + username;
            ProfileUsernameText.Text = username;
            ProfileEmailText.Text = email;
            ProfileStationIdText.Text = stationId;
            GameStatusBadgeText.Text = isActive ? "GAME ACCOUNT: ACTIVE" : "GAME ACCOUNT: PENDING";
            RoleBadgeText.Text = "ROLE: " + roleText.ToUpperInvariant();
            PortalAccessText.Text = GetPortalAccessText(profile.AdminLevel);

            if (isActive)
            {
                AccountSummaryTitleText.Text = "Your game account is active and ready for game-server access.";
                AccountSummaryBodyText.Text = "Website access and game access are both available for this account.";
            }
            else
            {
                AccountSummaryTitleText.Text = "Your game account is pending activation.";
                AccountSummaryBodyText.Text = "Website access is available, but game-server access will remain unavailable until the account is activated.";
            }

            SetGameAccountVisuals(isActive);
            SetRoleVisuals(profile.AdminLevel);
            SetSummaryVisuals(isActive);
        }

        /// <summary>
        /// Levels of 15 or more map to Administrator, 1 to 14 to Staff, and 0 or below to Member.
        /// For example, level 3 gives "Staff", which the badge shows as "ROLE: STAFF". These
        /// cut-offs must stay in step with GetPortalAccessText and SetRoleVisuals.
        /// </summary>
        private static string MapRole(int adminLevel)
        {
            if (adminLevel >= 15)
                return "Administrator";

            if (adminLevel > 0)
                return "Staff";

            return "Member";
        }

        private static string GetPortalAccessText(int adminLevel)
        {
            if (adminLevel >= 15)
                return "Administrator tools are available for this session.";

            if (adminLevel > 0)
                return "Staff tools are available for this session.";

            return "Standard member services are available for this session.";
        }

        /// <summary>
        /// Changes only the two badge brushes. The badge text is set by the callers.
        /// </summary>
        private void SetGameAccountVisuals(bool isActive)
        {
            if (isActive)
            {
                GameStatusBadgeBorder.Background = BrushFromHex("#1A0D5C45");
                GameStatusBadgeBorder.BorderBrush = BrushFromHex("#3379E2B6");
            }
            else
            {
                GameStatusBadgeBorder.Background = BrushFromHex("#1A5C3B0D");
                GameStatusBadgeBorder.BorderBrush = BrushFromHex("#33F4B35E");
            }
        }

        private void SetRoleVisuals(int adminLevel)
        {
            if (adminLevel >= 15)
            {
                RoleBadgeBorder.Background = BrushFromHex("#1A132D62");
                RoleBadgeBorder.BorderBrush = BrushFromHex("#336892F2");
                return;
            }

            if (adminLevel > 0)
            {
                RoleBadgeBorder.Background = BrushFromHex("#1A3D1C63");
                RoleBadgeBorder.BorderBrush = BrushFromHex("#339F7AEA");
                return;
            }

            RoleBadgeBorder.Background = BrushFromHex("#1A243244");
            RoleBadgeBorder.BorderBrush = BrushFromHex("#335C7392");
        }

        private void SetSummaryVisuals(bool isActive)
        {
            if (isActive)
            {
                SummaryBannerBorder.Background = BrushFromHex("#D006211D");
                SummaryBannerBorder.BorderBrush = BrushFromHex("#3380E0B7");
            }
            else
            {
                SummaryBannerBorder.Background = BrushFromHex("#D0251706");
                SummaryBannerBorder.BorderBrush = BrushFromHex("#33E9A15A");
            }
        }

        /// <summary>
        /// The result is cast directly, so a string that cannot be parsed throws. Every caller
        /// passes a literal in WPF's #AARRGGBB form.
        /// </summary>
        private static Brush BrushFromHex(string hex)
        {
            return (Brush)new BrushConverter().ConvertFromString(hex);
        }

        /// <summary>
        /// Shell execution hands the URL to the system's default handler, which needs
        /// UseShellExecute set to true on .NET Core. Failures are shown in a warning box instead of
        /// leaving the click handler as exceptions.
        /// </summary>
        private static void OpenExternalUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return;

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Failed to open link: " + ex.Message,
                    "Open Link",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }


        /// <summary>
        /// Task.Yield hands control back to the caller before the main window refresh runs, letting
        /// the page finish its own update first. Does nothing when ContentHandler holds no main
        /// window.
        /// </summary>
        private static async System.Threading.Tasks.Task NotifyShellAsync()
        {
            await System.Threading.Tasks.Task.Yield();

            if (ContentHandler.mainWindow != null)
            {
                await ContentHandler.mainWindow.RefreshAccountSummaryAsync();
            }
        }
    }
}
