/*
 * Talks to the launcher web API over JSON with one shared HttpClient, keeping the bearer token and
 * profile in the static LauncherSession. Every public call goes through SendAsync, which builds
 * the URL from the configured base and attaches the token when one is held. SendAsync turns
 * transport errors, non-JSON bodies and non-success HTTP statuses into a response with Success
 * false and a message instead of throwing. Login stores the token, and with rememberMe also writes
 * it to session.token; TryRestoreSessionAsync later reads that file back and checks it by fetching
 * the profile.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace DorlaNix.data.auth
{
    public class LauncherApiService
    {
        private static readonly HttpClient HttpClient = new HttpClient();

        private static string TokenPath => Path.Combine(LauncherClientVariables.LaunchPadDirectory, "session.token");

        /// <summary>
        /// Settings are rebuilt from static variables on each access, so a changed base URL applies
        /// at once; blank or relative addresses and schemes other than http and https count as
        /// unconfigured.
        /// </summary>
        public bool IsConfigured =>
            Uri.TryCreate(LauncherApiSettings.Load().ApiBaseUrl, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

        public string ConfigurationMessage => "The launcher API address is not configured.";

        public async Task<LauncherApiResponse<LoginData>> LoginAsync(string username, string password, bool rememberMe)
        {
            var result = await SendAsync<LoginData>(HttpMethod.Post, "/api/launcher/login", new { username, password, rememberMe });
            if (result.Success && !string.IsNullOrWhiteSpace(result.Data?.Token))
            {
                // Only the token is kept; the profile from the login response is not passed to
                // SetProfile, so IsLoggedIn stays false after this call.
                LauncherSession.Token = result.Data.Token;
                if (rememberMe)
                    File.WriteAllText(TokenPath, result.Data.Token);
            }

            return result;
        }

        public Task<LauncherApiResponse<AccountProfileData>> GetCurrentProfileAsync()
        {
            return SendAsync<AccountProfileData>(HttpMethod.Get, "/api/launcher/profile");
        }

        public async Task LogoutAsync()
        {
            // The file goes before the request, so the remembered sign-in is gone even if the API
            // can't be reached; the in-memory token is left for the caller to clear.
            File.Delete(TokenPath);
            if (LauncherSession.HasToken)
                await SendAsync<object>(HttpMethod.Post, "/api/launcher/logout");
        }

        public async Task TryRestoreSessionAsync()
        {
            if (LauncherSession.IsLoggedIn)
                return;

            // An in-memory token takes priority; the file is read only when none is held.
            if (!LauncherSession.HasToken)
            {
                if (!File.Exists(TokenPath))
                    return;

                LauncherSession.Token = File.ReadAllText(TokenPath).Trim();
            }

            var result = await GetCurrentProfileAsync();
            if (result.Success && result.Data != null)
            {
                LauncherSession.SetProfile(result.Data);
                return;
            }

            // Any failure, an unreachable API included, ends the session and removes the
            // remembered token.
            LauncherSession.Clear();
            File.Delete(TokenPath);
        }

        public Task<LauncherApiResponse<GameSessionData>> GetGameSessionAsync()
        {
            return SendAsync<GameSessionData>(HttpMethod.Post, "/api/launcher/game-session");
        }

        private async Task<LauncherApiResponse<T>> SendAsync<T>(HttpMethod method, string path, object body = null)
        {
            if (!IsConfigured)
                return new LauncherApiResponse<T> { Message = ConfigurationMessage };

            try
            {
                using var request = new HttpRequestMessage(method, LauncherApiSettings.Load().ApiBaseUrl.TrimEnd('/') + path);
                if (LauncherSession.HasToken)
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", LauncherSession.Token);
                if (body != null)
                    request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

                using var response = await HttpClient.SendAsync(request);
                var json = await response.Content.ReadAsStringAsync();

                LauncherApiResponse<T> result = null;
                // A non-JSON body such as an HTML error page leaves result null instead of
                // throwing.
                try
                {
                    result = JsonConvert.DeserializeObject<LauncherApiResponse<T>>(json);
                }
                catch (JsonException)
                {
                }

                result ??= new LauncherApiResponse<T>();
                // The body's flag and the HTTP status must both say success: a 500 whose body
                // claims success is reported as a failure, and a 200 without a success field stays
                // false.
                result.Success &= response.IsSuccessStatusCode;
                // A message from the body is kept; otherwise the status is shown, for example 401
                // Unauthorized.
                if (!result.Success && string.IsNullOrWhiteSpace(result.Message))
                    result.Message = $"The launcher API refused the request ({(int)response.StatusCode} {response.ReasonPhrase}).";

                return result;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                return new LauncherApiResponse<T> { Message = "The launcher API could not be reached: " + ex.Message };
            }
        }
    }
}
