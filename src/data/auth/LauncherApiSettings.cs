/*
 * Gathers the API, website and registration addresses from LauncherClientVariables into a new
 * object on each Load, so it reflects the current static values.
 */
namespace DorlaNix.data.auth
{
    public class LauncherApiSettings
    {
        public string ApiBaseUrl { get; set; }
        public string WebsiteUrl { get; set; }
        public string RegisterUrl { get; set; }

        public static LauncherApiSettings Load()
        {
            return new LauncherApiSettings
            {
                ApiBaseUrl = LauncherClientVariables.apiBaseUrl,
                WebsiteUrl = LauncherClientVariables.websiteUrl,
                RegisterUrl = LauncherClientVariables.registerUrl
            };
        }
    }
}
