/*
 * Exercises LauncherApiService against a local FakeHost that mimics the launcher API. Login checks
 * the credentials in the JSON body, while the profile, game-session and logout routes answer only
 * when the Bearer token-1 header is sent, and any other request gets a 401 Session expired. Each
 * test points apiBaseUrl at the host. They cover a remembered sign-in through restore and logout,
 * the game-session payload, and the messages for a refusal, a stale token, an unreachable address
 * and a blank configuration.
 */
using System.IO;
using System.Threading.Tasks;
using DorlaNix.data;
using DorlaNix.data.auth;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DorlaNix.Tests
{
    public class LauncherApiServiceTests : LauncherTestBase
    {
        /// <summary>
        /// The camelCase keys check that they bind to the PascalCase model properties.
        /// </summary>
        private const string Profile = "{\"username\":\"kira\",\"email\":\"kira@example.test\",\"stationId\":\"1001\",\"accountStatus\":\"active\",\"adminLevel\":3}";

        private static FakeHost Api() => new FakeHost((context, body) =>
        {
            // Computed once per request so each route guard below can require it.
            var bearer = context.Request.Headers["Authorization"] == "Bearer token-1";
            switch (context.Request.Url.AbsolutePath)
            {
                case "/api/launcher/login":
                    var login = JObject.Parse(body);
                    return (string)login["username"] == "kira" && (string)login["password"] == "secret"
                        ? FakeHost.Reply(context, 200, "{\"success\":true,\"message\":\"Welcome back.\",\"data\":{\"token\":\"token-1\",\"profile\":" + Profile + "}}")
                        : FakeHost.Reply(context, 401, "{\"success\":false,\"message\":\"Invalid username or password.\"}");
                // The when guards send requests with no token or a wrong token to the default 401.
                case "/api/launcher/profile" when bearer:
                    return FakeHost.Reply(context, 200, "{\"success\":true,\"data\":" + Profile + "}");
                case "/api/launcher/game-session" when bearer:
                    return FakeHost.Reply(context, 200, "{\"success\":true,\"data\":{\"username\":\"kira\",\"sessionId\":\"s-9\"," +
                        "\"clientGame\":{\"loginClientID\":\"kira\",\"loginServerAddress0\":\"127.0.0.1\",\"loginServerPort0\":44453}," +
                        "\"station\":{\"sessionId\":\"s-9\",\"subscriptionFeatures\":1,\"gameFeatures\":2},\"swgClient\":{\"allowMultipleInstances\":true}}}");
                case "/api/launcher/logout" when bearer:
                    return FakeHost.Reply(context, 200, "{\"success\":true}");
                default:
                    return FakeHost.Reply(context, 401, "{\"success\":false,\"message\":\"Session expired.\"}");
            }
        });

        [Fact]
        public async Task Remembered_sign_in_is_restored_after_the_session_is_cleared_and_ends_at_logout()
        {
            using var api = Api();
            LauncherClientVariables.apiBaseUrl = api.Url;
            var service = new LauncherApiService();

            // rememberMe true writes session.token, which the restore below depends on.
            var login = await service.LoginAsync("kira", "secret", true);
            Assert.True(login.Success);
            Assert.Equal("kira", login.Data.Profile.Username);
            Assert.True(LauncherSession.HasToken);

            // Clearing memory makes the restore read the file and fetch the profile; AdminLevel 3
            // shows the profile came from the API.
            LauncherSession.Clear();
            await service.TryRestoreSessionAsync();
            Assert.True(LauncherSession.IsLoggedIn);
            Assert.Equal(3, LauncherSession.CurrentProfile.AdminLevel);

            // Logout deletes the file, so after memory is cleared again the restore finds nothing
            // and stays signed out.
            await service.LogoutAsync();
            LauncherSession.Clear();
            await service.TryRestoreSessionAsync();
            Assert.False(LauncherSession.HasToken);
            // The logout call still carried the token because LogoutAsync leaves the in-memory
            // session alone.
            Assert.Contains("POST /api/launcher/logout Bearer token-1", api.Requests);
        }

        [Fact]
        public async Task Game_session_carries_the_launch_values()
        {
            using var api = Api();
            LauncherClientVariables.apiBaseUrl = api.Url;
            var service = new LauncherApiService();
            // Without rememberMe the token is still held in memory, and the game-session route
            // needs it.
            await service.LoginAsync("kira", "secret", false);

            var session = await service.GetGameSessionAsync();

            Assert.True(session.Success);
            Assert.Equal("s-9", session.Data.SessionId);
            Assert.Equal("127.0.0.1", session.Data.ClientGame.LoginServerAddress0);
            Assert.Equal(44453, session.Data.ClientGame.LoginServerPort0);
            Assert.Equal(2, session.Data.Station.GameFeatures);
            Assert.True(session.Data.SwgClient.AllowMultipleInstances);
        }

        [Fact]
        public async Task Refusals_and_an_unreachable_api_give_a_readable_failure()
        {
            using var api = Api();
            LauncherClientVariables.apiBaseUrl = api.Url;
            var service = new LauncherApiService();

            // The 401 body's message is passed through, and no token is stored.
            var refused = await service.LoginAsync("kira", "wrong", true);
            Assert.False(refused.Success);
            Assert.Equal("Invalid username or password.", refused.Message);
            Assert.False(LauncherSession.HasToken);

            var tokenFile = Path.Combine(LauncherClientVariables.LaunchPadDirectory, "session.token");
            // The profile route rejects this token, so the restore clears the session and deletes
            // the file.
            File.WriteAllText(tokenFile, "stale-token");
            await service.TryRestoreSessionAsync();
            Assert.False(LauncherSession.HasToken);
            Assert.False(File.Exists(tokenFile));

            // Pointing at a port the fake host doesn't serve makes the connection fail, giving the
            // could-not-be-reached message.
            LauncherClientVariables.apiBaseUrl = $"http://127.0.0.1:{FakeHost.FreePort()}";
            var unreachable = await service.LoginAsync("kira", "secret", false);
            Assert.False(unreachable.Success);
            Assert.StartsWith("The launcher API could not be reached", unreachable.Message);

            // A blank base URL fails IsConfigured, so requests return ConfigurationMessage without
            // any network call.
            LauncherClientVariables.apiBaseUrl = " ";
            Assert.False(service.IsConfigured);
            Assert.Equal(service.ConfigurationMessage, (await service.GetCurrentProfileAsync()).Message);
        }
    }
}
