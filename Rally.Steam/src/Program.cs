/*
 * Signs in to Steam and reports the account's owned game library to a calling process as one JSON
 * object per output line. Main either runs an offline self-test or hands off to Run, which
 * connects a SteamClient and pumps its CallbackManager until a handler clears the shared running
 * flag or a deadline passes. The connected handler either performs a QR sign-in and emits QR
 * images plus the resulting account and token, or reuses a username and token read as JSON from
 * the first input line. The logged-on handler then fetches owned games, emits them and
 * disconnects. The exit code is 0 only when a handler set result to 0.
 */
using System.Text.Json;
using QRCoder;
using SteamKit2;
using SteamKit2.Authentication;
using SteamKit2.Internal;

internal static class Program
{
    /// <summary>
    /// Taken by Emit so that lines written from callback handlers and from the main loop do not
    /// interleave on standard output.
    /// </summary>
    private static readonly object outputGate = new object();

    private static void Emit(object value)
    {
        lock (outputGate)
        {
            Console.WriteLine(JsonSerializer.Serialize(value));
        }
    }

    private static int Main(string[] args)
    {
        // Checks that the QR library works without any network use; a PNG shorter than 100 bytes
        // counts as failure and returns 1.
        if (args.Contains("--self-test"))
        {
            using var generator = new QRCodeGenerator();
            using var data = generator.CreateQrCode("https://s.team/q/fixture", QRCodeGenerator.ECCLevel.M);
            using var code = new PngByteQRCode(data);
            if (code.GetGraphic(6).Length < 100) return 1;
            Emit(new { type = "test", message = "Steam SDK and QR renderer loaded. No sign-in or game launch performed." });
            return 0;
        }

        try
        {
            // Any exception escaping Run, such as malformed JSON on standard input, becomes a
            // generic error line and exit code 1.
            return Run(args.Contains("--connection-test"));
        }
        catch
        {
            Emit(new { type = "error", message = "Steam connection failed. Check your connection and reconnect this account." });
            return 1;
        }
    }

    private static int Run(bool probe)
    {
        // Probe mode skips standard input. Otherwise, empty input or a JSON null falls back to an
        // empty Request, whose null Mode selects the saved-token path.
        var input = probe
            ? new Request { Mode = "probe" }
            : JsonSerializer.Deserialize<Request>(Console.ReadLine() ?? "{}") ?? new Request();
        var client = new SteamClient();
        var manager = new CallbackManager(client);
        var user = client.GetHandler<SteamUser>();
        var unified = client.GetHandler<SteamUnifiedMessages>();
        var running = true;
        var result = 1;
        // Probe gets 45 seconds, connect mode 300 seconds while the QR session polls for approval,
        // and token sign-in 120 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(probe ? 45 : input.Mode == "connect" ? 300 : 120);

        manager.Subscribe<SteamClient.ConnectedCallback>(async _ =>
        {
            try
            {
                string username = input.Username ?? "";
                string token = input.Token ?? "";
                // Probe also starts a QR session, proving the authentication service answers, but
                // returns before any challenge is emitted.
                if (input.Mode == "connect" || probe)
                {
                    var session = await client.Authentication.BeginAuthSessionViaQRAsync(new AuthSessionDetails
                    {
                        DeviceFriendlyName = "Rally game library",
                        IsPersistentSession = true
                    });

                    if (probe)
                    {
                        Emit(new
                        {
                            type = "test",
                            message = "Live Steam connection and QR authentication request succeeded. No account signed in."
                        });
                        result = 0;
                        client.Disconnect();
                        running = false;
                        return;
                    }

                    // Each challenge URL change emits a fresh base64 PNG together with its URL.
                    session.ChallengeURLChanged = () =>
                    {
                        using var generator = new QRCodeGenerator();
                        using var data = generator.CreateQrCode(session.ChallengeURL, QRCodeGenerator.ECCLevel.M);
                        using var qr = new PngByteQRCode(data);
                        Emit(new
                        {
                            type = "qr",
                            png = Convert.ToBase64String(qr.GetGraphic(6)),
                            url = session.ChallengeURL
                        });
                    };

                    // Invoked directly so the first QR is emitted before polling starts.
                    session.ChallengeURLChanged();
                    var pending = await session.PollingWaitForResultAsync();
                    username = pending.AccountName;
                    token = pending.RefreshToken;
                    // The emitted refresh token can be sent back in a later run as Token with no
                    // Mode set.
                    Emit(new { type = "account", username, token });
                }

                // Token mode without a token lands in the catch below, which emits an error and
                // stops the loop.
                if (string.IsNullOrEmpty(token)) throw new InvalidOperationException();
                user.LogOn(new SteamUser.LogOnDetails
                {
                    Username = username,
                    AccessToken = token,
                    LoginID = 1380011084
                });
            }
            catch
            {
                Emit(new { type = "error", message = "Steam sign-in could not finish. Try connecting again." });
                running = false;
            }
        });

        // A non-OK logon ends the loop with result still 1.
        manager.Subscribe<SteamUser.LoggedOnCallback>(async callback =>
        {
            if (callback.Result != EResult.OK)
            {
                Emit(new { type = "error", message = "Steam declined this saved sign-in. Reconnect the account." });
                running = false;
                return;
            }

            try
            {
                var accountId = client.SteamID.ConvertToUInt64();
                var request = new CPlayer_GetOwnedGames_Request
                {
                    steamid = accountId,
                    include_appinfo = true,
                    include_played_free_games = true,
                    include_free_sub = true
                };
                var response = await unified.SendMessage<CPlayer_GetOwnedGames_Request, CPlayer_GetOwnedGames_Response>(
                    "Player.GetOwnedGames#1", request);
                if (response.Result != EResult.OK) throw new InvalidOperationException();

                // Blank names get a placeholder; for example, appid 440 with an empty name becomes
                // "Steam game 440". Ids are emitted as strings.
                var games = response.Body.games.Select(game => new
                {
                    id = game.appid.ToString(),
                    name = string.IsNullOrWhiteSpace(game.name) ? "Steam game " + game.appid : game.name
                }).ToList();
                Emit(new { type = "library", account = accountId.ToString(), games });
                result = 0;
            }
            catch
            {
                Emit(new { type = "error", message = "Steam signed in but could not return the owned library. Your saved catalog is kept." });
            }
            finally
            {
                // Runs after both success and failure, so the session ends and the loop exits
                // either way.
                user.LogOff();
                client.Disconnect();
                running = false;
            }
        });

        // Any disconnect, including those the handlers trigger, stops the loop.
        manager.Subscribe<SteamClient.DisconnectedCallback>(_ => running = false);
        client.Connect();
        while (running && DateTime.UtcNow < deadline) manager.RunWaitCallbacks(TimeSpan.FromMilliseconds(250));
        // Still running here means the deadline passed before any handler finished.
        if (running)
        {
            Emit(new { type = "error", message = "Steam sign-in timed out. You can try again." });
            client.Disconnect();
        }
        return result;
    }

    /// <summary>
    /// Holds the JSON request read from standard input. Default JsonSerializer options match these
    /// property names case-sensitively.
    /// </summary>
    private sealed class Request
    {
        public string? Mode { get; set; }
        public string? Username { get; set; }
        public string? Token { get; set; }
    }
}
