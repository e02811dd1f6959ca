// Stand-in for the SteamKit2 package and the Steam network, which are not to be had here. It holds
// only the types and members that Rally.Steam/src/Program.cs calls. Its "network" is the JSON file
// that the STEAM_STANDIN environment variable names: a list of accounts, each with AccountName,
// SteamID, RefreshToken and Games (AppId, Name). No connection leaves this machine.
using System.Collections.Concurrent;
using System.Text.Json;

namespace SteamKit2
{
    /// <summary>
    /// Connect here only reads the file that STEAM_STANDIN names, where SteamKit2 opens a
    /// connection to Steam servers. A missing variable, an unreadable file or bad JSON leaves
    /// Network null and posts a DisconnectedCallback.
    /// </summary>
    public enum EResult { OK = 1, Fail = 2, AccessDenied = 15, InvalidPassword = 5 }

    public sealed class SteamID
    {
        private readonly ulong value;
        public SteamID(ulong value) { this.value = value; }
        public ulong ConvertToUInt64() { return value; }
    }

    internal sealed class StandInAccount
    {
        public string AccountName { get; set; } = "";
        public ulong SteamID { get; set; }
        public string RefreshToken { get; set; } = "";
        public List<StandInGame> Games { get; set; } = new();
    }

    internal sealed class StandInGame
    {
        public uint AppId { get; set; }
        public string Name { get; set; } = "";
    }

    public sealed class SteamClient
    {
        public sealed class ConnectedCallback { }
        public sealed class DisconnectedCallback { }

        internal readonly BlockingCollection<object> Posted = new();
        internal List<StandInAccount>? Network;
        internal StandInAccount? SignedIn;
        private readonly object[] handlers;

        public SteamClient()
        {
            Authentication = new Authentication.SteamAuthentication(this);
            handlers = new object[] { new SteamUser(this), new SteamUnifiedMessages(this) };
        }

        public Authentication.SteamAuthentication Authentication { get; }
        public SteamID SteamID { get; internal set; } = null!;
        public T GetHandler<T>() where T : class { return handlers.OfType<T>().Single(); }

        public void Connect()
        {
            try
            {
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                Network = JsonSerializer.Deserialize<List<StandInAccount>>(File.ReadAllText(Environment.GetEnvironmentVariable("STEAM_STANDIN") ?? ""), options);
            }
            catch (Exception) { Network = null; }
            Posted.Add(Network == null ? new DisconnectedCallback() : new ConnectedCallback());
        }

        public void Disconnect()
        {
            SignedIn = null; SteamID = null!;
            Posted.Add(new DisconnectedCallback());
        }
    }

    public sealed class CallbackManager
    {
        private readonly SteamClient client;
        private readonly List<(Type Type, Action<object> Run)> subscribers = new();
        public CallbackManager(SteamClient client) { this.client = client; }

        public void Subscribe<T>(Action<T> callback) { subscribers.Add((typeof(T), value => callback((T)value))); }

        /// <summary>
        /// Runs the callbacks posted so far on the calling thread, waiting up to timeout for the
        /// first one.
        /// </summary>
        public void RunWaitCallbacks(TimeSpan timeout)
        {
            if (!client.Posted.TryTake(out var posted, timeout)) return;
            do
            {
                foreach (var subscriber in subscribers.Where(s => s.Type == posted.GetType()).ToList()) subscriber.Run(posted);
            }
            while (client.Posted.TryTake(out posted));
        }
    }

    public sealed class SteamUser
    {
        public sealed class LogOnDetails
        {
            public string? Username { get; set; }
            public string? AccessToken { get; set; }
            public uint? LoginID { get; set; }
        }

        public sealed class LoggedOnCallback
        {
            internal LoggedOnCallback(EResult result) { Result = result; }
            public EResult Result { get; }
        }

        private readonly SteamClient client;
        internal SteamUser(SteamClient client) { this.client = client; }

        public void LogOn(LogOnDetails details)
        {
            // Log-on succeeds only when the name and the token both equal one account's entries in
            // the file. Nothing is checked with Steam, unlike SteamKit2, whose log-on is answered
            // by the server.
            var account = client.Network?.FirstOrDefault(a => a.AccountName == details.Username && a.RefreshToken == details.AccessToken);
            client.SignedIn = account;
            client.SteamID = account == null ? null! : new SteamID(account.SteamID);
            client.Posted.Add(new LoggedOnCallback(account == null ? EResult.InvalidPassword : EResult.OK));
        }

        public void LogOff()
        {
            client.SignedIn = null; client.SteamID = null!;
            client.Posted.Add(new SteamClient.DisconnectedCallback());
        }
    }

    public sealed class SteamUnifiedMessages
    {
        public sealed class ServiceMethodResponse<T>
        {
            internal ServiceMethodResponse(EResult result, T body) { Result = result; Body = body; }
            public EResult Result { get; }
            public T Body { get; }
        }

        private readonly SteamClient client;
        internal SteamUnifiedMessages(SteamClient client) { this.client = client; }

        /// <summary>
        /// Answers "Player.GetOwnedGames#1" for the signed-in account only; any other method or
        /// Steam ID fails.
        /// </summary>
        public Task<ServiceMethodResponse<TResponse>> SendMessage<TRequest, TResponse>(string name, TRequest message)
            where TResponse : class, new()
        {
            var account = client.SignedIn;
            if (name != "Player.GetOwnedGames#1" || message is not Internal.CPlayer_GetOwnedGames_Request request || account == null || request.steamid != account.SteamID)
                return Task.FromResult(new ServiceMethodResponse<TResponse>(EResult.AccessDenied, new TResponse()));
            var body = new Internal.CPlayer_GetOwnedGames_Response();
            body.games.AddRange(account.Games.Select(g => new Internal.CPlayer_GetOwnedGames_Response.Game { appid = g.AppId, name = request.include_appinfo ? g.Name : "" }));
            return Task.FromResult(new ServiceMethodResponse<TResponse>(EResult.OK, (TResponse)(object)body));
        }
    }
}

namespace SteamKit2.Authentication
{
    public sealed class AuthSessionDetails
    {
        public string? DeviceFriendlyName { get; set; }
        public bool IsPersistentSession { get; set; }
    }

    public sealed class AuthPollResult
    {
        internal AuthPollResult(string accountName, string refreshToken) { AccountName = accountName; RefreshToken = refreshToken; }
        public string AccountName { get; }
        public string RefreshToken { get; }
    }

    public sealed class SteamAuthentication
    {
        private readonly SteamClient client;
        internal SteamAuthentication(SteamClient client) { this.client = client; }

        public Task<QrAuthSession> BeginAuthSessionViaQRAsync(AuthSessionDetails details)
        {
            if (client.Network == null) throw new InvalidOperationException("Not connected.");
            return Task.FromResult(new QrAuthSession(client));
        }
    }

    public sealed class QrAuthSession
    {
        private readonly SteamClient client;
        internal QrAuthSession(SteamClient client)
        {
            this.client = client;
            // The challenge URL is a random number made on this machine and never changes, so
            // ChallengeURLChanged is never invoked. In SteamKit2 the URL comes from Steam.
            ChallengeURL = "https://s.team/q/1/" + Random.Shared.NextInt64(1, long.MaxValue);
        }

        public string ChallengeURL { get; }
        public Action? ChallengeURLChanged { get; set; }

        /// <summary>
        /// The first account of the network approves the code, as its phone would.
        /// </summary>
        public async Task<AuthPollResult> PollingWaitForResultAsync()
        {
            await Task.Delay(100);
            var account = client.Network?.FirstOrDefault() ?? throw new InvalidOperationException("No account approved the sign-in.");
            return new AuthPollResult(account.AccountName, account.RefreshToken);
        }
    }
}

namespace SteamKit2.Internal
{
    public sealed class CPlayer_GetOwnedGames_Request
    {
        public ulong steamid { get; set; }
        public bool include_appinfo { get; set; }
        public bool include_played_free_games { get; set; }
        public bool include_free_sub { get; set; }
    }

    public sealed class CPlayer_GetOwnedGames_Response
    {
        public sealed class Game
        {
            public uint appid { get; set; }
            public string name { get; set; } = "";
        }

        public List<Game> games { get; } = new();
    }
}
