/*
 * Connects store accounts and reads their owned games from three stores, each path returning a
 * SteamResult that pairs a StoreAccount with CatalogGame entries carrying launch links. Steam goes
 * through a separate helper process that exchanges line-delimited JSON over standard input and
 * output. Epic and EA go over HTTP with a client from Client, and every request passes through
 * Send, which turns 400, 401 or 403 into the store's reconnect message and parses the body into a
 * dictionary through Object. Text pasted after a sign-in is reduced to a code or token by
 * ParseEpicCode or ParseEaToken before Epic or EA runs. Refresh reruns the matching path for a
 * saved account.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace VellaRen
{
    /// <summary>
    /// Reads the stores' answers and connects store accounts: Steam through the Rally.Steam
    /// helper, Epic and EA over their web services.
    /// </summary>
    public static class DirectStores
    {
        /// <summary>
        /// Sent Base64-encoded as the Basic credentials of every token request in Epic, for both
        /// the code and the refresh grant.
        /// </summary>
        const string EpicClient = "34a02cf8f4414e29b15921876da36f9a:daafbccc737745039dffe53d94fc76cf";
        /// <summary>
        /// Both grant types post their form here, and the answer supplies the access token, the
        /// refresh token that is saved and the account fields.
        /// </summary>
        const string EpicToken = "https://account-public-service-prod03.ol.epicgames.com/account/api/oauth/token";
        /// <summary>
        /// This already carries a query parameter, so Epic appends the paging cursor with &amp;
        /// rather than ?.
        /// </summary>
        const string EpicLibrary = "https://library-service.live.use1a.on.epicgames.com/library/api/public/items?includeMetadata=true";
        /// <summary>
        /// Epic appends the escaped namespace, then /bulk/items with the comma-joined item ids of
        /// that namespace.
        /// </summary>
        const string EpicCatalog = "https://catalog-public-service-prod06.ol.epicgames.com/catalog/api/shared/namespace/";
        const string EaGraphQl = "https://service-aggregation-layer.juno.ea.com/graphql";
        /// <summary>
        /// One GraphQL request reads the player's pd and displayName and owned PC full games in a
        /// single page of up to 9999 items, so EA makes no paging calls.
        /// </summary>
        const string EaQuery = "query { me { player { pd displayName } ownedGameProducts(locale: \"en\", entitlementEnforcement: NONE, storefronts: [EA], type: [DIGITAL_FULL_GAME, PACKAGED_FULL_GAME], platforms: [PC], paging: { limit: 9999 }) { items { originOfferId product { name } } } } }";

        /// <summary>
        /// Anything that isn't a Dictionary&lt;string, object&gt; throws InvalidDataException, null
        /// included. JsonString catches this to mean the text is no page; the HTTP and helper paths
        /// let it through as a failure.
        /// </summary>
        public static Dictionary<string, object> Object(object value)
        {
            var fields = value as Dictionary<string, object>;
            if (fields == null) throw new InvalidDataException("A JSON object was expected.");
            return fields;
        }

        /// <summary>
        /// A missing key gives null instead of throwing, so callers chain as-casts and null checks;
        /// a present key gives whatever was stored under it.
        /// </summary>
        public static object Value(Dictionary<string, object> fields, string key)
        {
            object value;
            return fields.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// The launcher link of an Epic game, with namespace:item:app escaped as one path part.
        /// </summary>
        public static string EpicTarget(string space, string item, string app)
        {
            // Example: space ns, item it and app ap give apps/ns%3Ait%3Aap. The escaped colons
            // keep the three parts in one path segment ahead of the launch query.
            return "com.epicgames.launcher://apps/" + Uri.EscapeDataString(space + ":" + item + ":" + app) + "?action=launch&silent=true";
        }

        /// <summary>
        /// The string that a pasted JSON page holds under key; null when the text is no such page.
        /// </summary>
        static string JsonString(string response, string key)
        {
            // The caught types cover text the deserializer rejects and a top level that Object
            // rejects; other exceptions propagate. A key holding a non-string value also yields
            // null through the as-cast.
            try { return Value(Object(Storage.Json().DeserializeObject(response)), key) as string; }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is InvalidDataException) { return null; }
        }

        public static string ParseEpicCode(string response)
        {
            // Null becomes empty, and trimming lets a paste with surrounding blank lines still
            // parse as JSON or as a URL.
            response = (response ?? "").Trim();
            // A JSON page is tried first; the URL form is only the fallback.
            var json = JsonString(response, "authorizationCode");
            if (!string.IsNullOrEmpty(json)) return json;
            Uri uri;
            // Only an absolute https URL on epicgames.com itself or one of its subdomains is read.
            // The suffix test requires the leading dot, so a host such as xepicgames.com fails.
            if (Uri.TryCreate(response, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps && (uri.Host == "epicgames.com" || uri.Host.EndsWith(".epicgames.com", StringComparison.OrdinalIgnoreCase)))
            {
                // The first code= value in the query is taken, up to the next &; for example
                // ?state=x&code=ab%2Bc gives ab%2Bc, which unescapes to ab+c.
                var code = Regex.Match(uri.Query, "[?&]code=([^&]+)");
                if (code.Success) return Uri.UnescapeDataString(code.Groups[1].Value);
            }
            // Reached for empty text, JSON without a non-empty authorizationCode, or a URL with no
            // code. BrowserSignIn ignores this ArgumentException when it reads pages by itself.
            throw new ArgumentException("Paste the whole page that Epic shows after you sign in; it holds an authorizationCode.");
        }

        public static string ParseEaToken(string response)
        {
            // Only a non-empty access_token string counts; the same JSON parse as ParseEpicCode,
            // with no URL fallback.
            var token = JsonString((response ?? "").Trim(), "access_token");
            if (!string.IsNullOrEmpty(token)) return token;
            // The response may hold secrets, so the message never repeats it.
            throw new ArgumentException("This isn't EA's connection response. Sign in to EA, then use Get connection response and paste the whole page.");
        }

        public static List<CatalogGame> ParseEaGames(object items)
        {
            // Null or non-enumerable items give an empty list, and entries that aren't JSON
            // objects are skipped by OfType.
            var games = new List<CatalogGame>();
            foreach (var entry in (items as IEnumerable ?? new object[0]).OfType<Dictionary<string, object>>())
            {
                string id = Value(entry, "originOfferId") as string;
                var product = Value(entry, "product") as Dictionary<string, object>;
                string name = product == null ? null : Value(product, "name") as string;
                // Entries without an offer id or with a blank product name are dropped silently
                // rather than failing the whole list.
                if (string.IsNullOrEmpty(id) || string.IsNullOrWhiteSpace(name)) continue;
                // The offer id is escaped into the launch link; for example id A:B gives
                // offerIds=A%3AB.
                games.Add(new CatalogGame { Source = "EA", StoreId = id, Title = name, Target = "origin2://game/launch?offerIds=" + Uri.EscapeDataString(id) });
            }
            return games;
        }

        /// <summary>
        /// Runs the Steam helper for a new account (saved null: a QR sign-in whose PNG codes go to
        /// qr) or a saved one, and returns the account and its owned games.
        /// </summary>
        public static SteamResult Steam(StoreAccount saved, Action<byte[]> qr, CancellationToken cancel, string helper = null)
        {
            // The helper defaults to the executable beside the application and can be replaced
            // through helper. Only input and output are redirected, and UTF-8 output matches the
            // JSON lines read below.
            var start = new ProcessStartInfo(helper ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Rally.Steam.exe"))
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8
            };
            // The request is a single JSON line: connect mode for a new QR sign-in, or saved mode
            // carrying the username and the token unprotected by DirectAccounts.Reveal.
            var request = saved == null ? new Dictionary<string, object> { { "Mode", "connect" } }
                : new Dictionary<string, object> { { "Mode", "saved" }, { "Username", saved.Username }, { "Token", DirectAccounts.Reveal(saved) } };
            // Cancelling kills the helper, which ends its output so ReadLine returns null. Errors
            // from killing a process that has already exited are swallowed. The registration is
            // disposed before the process.
            using (var process = Process.Start(start))
            using (cancel.Register(() => { try { process.Kill(); } catch (Exception ex) when (ex is InvalidOperationException || ex is Win32Exception) { } }))
            {
                process.StandardInput.WriteLine(Storage.Json().Serialize(request));
                // Closing input after the one line signals the helper that no more requests
                // follow.
                process.StandardInput.Close();
                // Starts as the saved account; an account message replaces it with a newly built
                // one.
                var account = saved;
                string line;
                // Each output line must be a JSON object with a type field; a line that isn't an
                // object throws, and unknown types are skipped.
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    var message = Object(Storage.Json().DeserializeObject(line));
                    switch (Value(message, "type") as string)
                    {
                        case "qr":
                            // The PNG arrives Base64-encoded and the callback runs on the thread
                            // calling Steam, so ConnectSteam posts it to its dialog's dispatcher.
                            if (qr != null) qr(Convert.FromBase64String((string)Value(message, "png")));
                            break;
                        case "account":
                            // The username serves as both username and label, and the token is
                            // protected before it is stored on the account.
                            account = new StoreAccount { Source = "Steam", Username = (string)Value(message, "username"), Label = (string)Value(message, "username"), ProtectedToken = DirectAccounts.Protect((string)Value(message, "token")) };
                            break;
                        case "library":
                            // The library message ends the exchange: it sets the account id and
                            // returns at once, so any later lines are not read.
                            account.AccountId = (string)Value(message, "account");
                            var games = ((IEnumerable)Value(message, "games")).Cast<object>().Select(Object).Select(g => new CatalogGame
                            {
                                Source = "Steam", StoreId = (string)Value(g, "id"), Title = (string)Value(g, "name"), Target = "steam://rungameid/" + Value(g, "id")
                            }).ToList();
                            return new SteamResult { Account = account, Games = games };
                        case "error":
                            // A helper error surfaces as InvalidOperationException carrying the
                            // helper's own message.
                            throw new InvalidOperationException((string)Value(message, "message"));
                    }
                }
                // Output ended without a library: a cancel, which killed the helper, becomes
                // OperationCanceledException; otherwise the helper stopped early and this throws.
                cancel.ThrowIfCancellationRequested();
                throw new InvalidOperationException("The Steam helper ended without returning the owned library.");
            }
        }

        /// <summary>
        /// Signs in with Epic's authorization code, or with a saved account's refresh token when
        /// saved is given, and lists the account's owned games with their catalog titles.
        /// </summary>
        public static async Task<SteamResult> Epic(string code, StoreAccount saved, CancellationToken cancel, HttpMessageHandler handler = null)
        {
            // One client serves the token, library and catalog calls of this sign-in and is
            // disposed when they finish.
            using (var client = Client(handler))
            {
                // A new sign-in exchanges the pasted code, while a saved account exchanges its
                // revealed refresh token; both ask for eg1 tokens.
                var form = saved == null
                    ? new Dictionary<string, string> { { "grant_type", "authorization_code" }, { "code", code }, { "token_type", "eg1" } }
                    : new Dictionary<string, string> { { "grant_type", "refresh_token" }, { "refresh_token", DirectAccounts.Reveal(saved) }, { "token_type", "eg1" } };
                var request = new HttpRequestMessage(HttpMethod.Post, EpicToken) { Content = new FormUrlEncodedContent(form) };
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes(EpicClient)));
                // Shared by the token, library and catalog calls, so a 400, 401 or 403 from any of
                // them asks the user to reconnect.
                const string refused = "Epic didn't accept this sign-in. Connect the account again.";
                var token = await Send(client, request, refused, cancel).ConfigureAwait(false);
                string access = Value(token, "access_token") as string;
                var records = new List<Dictionary<string, object>>();
                string cursor = null;
                // Pages follow nextCursor until it is missing or empty; for example cursors c1, c2
                // and then none make three requests. A page without records adds nothing.
                do
                {
                    var page = await Send(client, Get(EpicLibrary + (cursor == null ? "" : "&cursor=" + Uri.EscapeDataString(cursor)), access), refused, cancel).ConfigureAwait(false);
                    records.AddRange(((IEnumerable)Value(page, "records") ?? new object[0]).Cast<object>().Select(Object));
                    var metadata = Value(page, "responseMetadata") as Dictionary<string, object>;
                    cursor = metadata == null ? null : Value(metadata, "nextCursor") as string;
                }
                while (!string.IsNullOrEmpty(cursor));
                // Only records with both an appName and a catalogItemId are used. They are grouped
                // by namespace so each namespace costs one catalog request, and groups with an
                // empty namespace or ue are dropped.
                var games = new List<CatalogGame>();
                // Unreal Engine tooling is left out, as Scanner.Epic leaves it out.
                foreach (var space in records.Where(r => !string.IsNullOrEmpty(Value(r, "appName") as string) && !string.IsNullOrEmpty(Value(r, "catalogItemId") as string))
                    .GroupBy(r => Value(r, "namespace") as string).Where(g => !string.IsNullOrEmpty(g.Key) && g.Key != "ue"))
                {
                    // Ids are escaped and de-duplicated, then comma-joined; for example items a, b
                    // and a give id=a,b.
                    var ids = string.Join(",", space.Select(r => Uri.EscapeDataString((string)Value(r, "catalogItemId"))).Distinct());
                    var items = await Send(client, Get(EpicCatalog + Uri.EscapeDataString(space.Key) + "/bulk/items?id=" + ids + "&includeDLCDetails=false&includeMainGameDetails=false&country=US&locale=en-US", access), refused, cancel).ConfigureAwait(false);
                    foreach (var record in space)
                    {
                        string item = (string)Value(record, "catalogItemId"), app = (string)Value(record, "appName");
                        // The catalog answer is keyed by item id. An item missing from it, or one
                        // without a title, falls back to the app name as its title.
                        var details = Value(items, item) as Dictionary<string, object>;
                        games.Add(new CatalogGame { Source = "Epic", StoreId = app, Title = (details == null ? null : Value(details, "title") as string) ?? app, Target = EpicTarget(space.Key, item, app) });
                    }
                }
                // The account comes from the token answer, and the refresh token saved here is the
                // one the next Refresh exchanges.
                var account = new StoreAccount { Source = "Epic", AccountId = Value(token, "account_id") as string, Label = Value(token, "displayName") as string, ProtectedToken = DirectAccounts.Protect(Value(token, "refresh_token") as string) };
                return new SteamResult { Account = account, Games = games };
            }
        }

        /// <summary>
        /// Lists the owned EA games of the player whose access token this is.
        /// </summary>
        public static async Task<SteamResult> EA(string token, CancellationToken cancel, HttpMessageHandler handler = null)
        {
            using (var client = Client(handler))
            {
                // The query travels as the JSON body {"query": ...}, with the access token sent as
                // a bearer token.
                var request = new HttpRequestMessage(HttpMethod.Post, EaGraphQl) { Content = new StringContent(Storage.Json().Serialize(new Dictionary<string, object> { { "query", EaQuery } }), Encoding.UTF8, "application/json") };
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                const string refused = "EA didn't accept the saved sign-in. Reconnect the account.";
                var answer = await Send(client, request, refused, cancel).ConfigureAwait(false);
                var data = Value(answer, "data") as Dictionary<string, object>;
                var me = data == null ? null : Value(data, "me") as Dictionary<string, object>;
                var player = me == null ? null : Value(me, "player") as Dictionary<string, object>;
                // A success status without data.me.player is still treated as a refused sign-in
                // and gets the same reconnect message.
                if (player == null) throw new InvalidOperationException(refused);
                var owned = Value(me, "ownedGameProducts") as Dictionary<string, object>;
                // pd goes through Convert.ToString, so a numeric value also yields an id. The
                // access token itself is protected and saved, and Refresh reuses it.
                var account = new StoreAccount { Source = "EA", AccountId = Convert.ToString(Value(player, "pd")), Label = Value(player, "displayName") as string, ProtectedToken = DirectAccounts.Protect(token) };
                return new SteamResult { Account = account, Games = ParseEaGames(owned == null ? null : Value(owned, "items")) };
            }
        }

        /// <summary>
        /// Fetches a saved account's owned games again with its saved sign-in.
        /// </summary>
        public static Task<SteamResult> Refresh(StoreAccount account, CancellationToken cancel)
        {
            // Steam's helper call blocks, so it runs on the thread pool; Epic and EA are already
            // async. Any source other than Steam or Epic takes the EA path.
            if (account.Source == "Steam") return Task.Run(() => Steam(account, null, cancel), cancel);
            if (account.Source == "Epic") return Epic(null, account, cancel);
            return EA(DirectAccounts.Reveal(account), cancel);
        }

        static HttpClient Client(HttpMessageHandler handler)
        {
            // Redirects and cookies are off, as for the update check.
            var client = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate });
            // Adds TLS 1.2 to the process-wide protocol flags without clearing flags that are
            // already set.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // A request slower than 30 seconds is cancelled and surfaces as TaskCanceledException.
            client.Timeout = TimeSpan.FromSeconds(30);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Rally/" + UpdateService.CurrentVersion.ToString(3));
            return client;
        }

        static HttpRequestMessage Get(string url, string access)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
            return request;
        }

        /// <summary>
        /// A refused sign-in (400, 401 or 403) throws the store's message to reconnect; other
        /// failures throw HttpRequestException.
        /// </summary>
        static async Task<Dictionary<string, object>> Send(HttpClient client, HttpRequestMessage request, string refused, CancellationToken cancel)
        {
            // Request and response are both disposed once the body is read, so each request
            // message is sent only once.
            using (request)
            using (var response = await client.SendAsync(request, cancel).ConfigureAwait(false))
            {
                if (response.StatusCode == HttpStatusCode.BadRequest || response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                    throw new InvalidOperationException(refused);
                // Any other non-success status throws HttpRequestException. With automatic
                // redirects off, a 3xx answer counts as a failure too.
                response.EnsureSuccessStatusCode();
                // A body that isn't a JSON object throws InvalidDataException from Object.
                return Object(Storage.Json().DeserializeObject(await response.Content.ReadAsStringAsync().ConfigureAwait(false)));
            }
        }
    }
}
