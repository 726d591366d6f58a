/*
 * Process-wide sign-in state in static members: a token alone lets requests carry authorization,
 * while IsLoggedIn also needs a profile, which is set once the API confirms the token.
 */
namespace DorlaNix.data.auth
{
    public static class LauncherSession
    {
        public static string Token { get; set; }
        public static AccountProfileData CurrentProfile { get; private set; }

        public static bool HasToken => !string.IsNullOrWhiteSpace(Token);
        public static bool IsLoggedIn => HasToken && CurrentProfile != null;

        public static void SetProfile(AccountProfileData profile)
        {
            CurrentProfile = profile;
        }

        public static void Clear()
        {
            Token = null;
            CurrentProfile = null;
        }
    }
}
