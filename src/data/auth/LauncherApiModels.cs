/*
 * Data shapes for the launcher API's JSON: a generic envelope with a success flag, a message and a
 * payload, plus the login, profile and game-session payloads. Json.NET matches property names
 * case-insensitively by default, so camelCase response keys fill these PascalCase properties.
 */
namespace DorlaNix.data.auth
{
    public class LauncherApiResponse<T>
    {
        /// <summary>
        /// Defaults to false, so a body that omits success counts as a failure.
        /// </summary>
        public bool Success { get; set; }
        public string Message { get; set; }
        public T Data { get; set; }
    }

    public class AccountProfileData
    {
        public string Username { get; set; }
        public string Email { get; set; }
        public string StationId { get; set; }
        public string AccountStatus { get; set; }
        public int AdminLevel { get; set; }
    }

    public class LoginData
    {
        public string Token { get; set; }
        public AccountProfileData Profile { get; set; }
    }

    public class GameSessionData
    {
        public string Username { get; set; }
        public string SessionId { get; set; }
        public ClientGameData ClientGame { get; set; }
        public StationData Station { get; set; }
        public SwgClientData SwgClient { get; set; }
    }

    public class ClientGameData
    {
        public string LoginClientID { get; set; }
        public string LoginServerAddress0 { get; set; }
        public int LoginServerPort0 { get; set; }
    }

    public class StationData
    {
        public string SessionId { get; set; }
        public int SubscriptionFeatures { get; set; }
        public int GameFeatures { get; set; }
    }

    public class SwgClientData
    {
        public bool AllowMultipleInstances { get; set; }
    }
}
