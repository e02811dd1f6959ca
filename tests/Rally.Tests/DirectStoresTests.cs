/*
 * Tests the store-account code in DirectStores: the input parsers, Steam sign-in through the
 * separate Rally.Steam helper, and Epic and EA sign-in against a fake HTTP handler. The Steam test
 * points STEAM_STANDIN at the example network file, then runs the helper from the build output.
 * The Epic and EA tests pass a StoreServer in place of the network. StoreServer logs every request
 * and serves canned JSON, which lets each test check both what was sent and how refusals become
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace VellaRen.Tests
{
    public class DirectStoresTests
    {
        // Plays a store's server: a request gets the answer of the first route that it contains.
        sealed class StoreServer : HttpMessageHandler
        {
            public readonly List<string> Requests = new List<string>();
            public readonly Dictionary<string, string> Routes = new Dictionary<string, string>();
            public HttpStatusCode Status = HttpStatusCode.OK;
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
            {
                // The logged line joins method, URI, Authorization header and body, so a route key
                // can span parts. The EA key "graphql Bearer token" needs a URI ending in graphql,
                // followed by the header "Bearer token".
                var line = request.Method + " " + request.RequestUri + " " + request.Headers.Authorization + " " + (request.Content == null ? "" : await request.Content.ReadAsStringAsync());
                Requests.Add(line);
                // First throws when no key matches. Keys are tried in the order they were added,
                // so in the Epic test "cursor=next" comes before "items?includeMetadata=true",
                // which a next-page request could also contain. Status applies to every answer,
                // and single quotes let the routes be written without escapes.
                return new HttpResponseMessage(Status) { Content = new StringContent(Routes.First(r => line.Contains(r.Key)).Value.Replace('\'', '"')) };
            }
        }

        /// <summary>
        /// Five levels up from an output folder such as
        /// tests/Rally.Tests/bin/Debug/&lt;framework&gt; reaches the repository root.
        /// </summary>
        static string Repository { get { return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..")); } }

        [Fact]
        public void ParseRules()
        {
            // An Epic code is accepted as the JSON holding authorizationCode or as an
            // epicgames.com redirect URL. The same query on another host is rejected.
            Assert.Equal("c", DirectStores.ParseEpicCode("{\"sid\":null,\"authorizationCode\":\"c\"}"));
            Assert.Equal("abc", DirectStores.ParseEpicCode("https://www.epicgames.com/id/api/redirect?code=abc"));
            Assert.Throws<ArgumentException>(() => DirectStores.ParseEpicCode("https://example.com/?code=abc"));
            Assert.Equal("t", DirectStores.ParseEaToken(" {\"access_token\":\"t\"} "));
            // The exception message must not repeat the pasted text, since that text may hold a
            // token.
            Assert.DoesNotContain("secret", Assert.Throws<ArgumentException>(() => DirectStores.ParseEaToken("not json secret")).Message);
            // Of the three entries, only the first has both an originOfferId and a product name.
            // The second lacks the id and the third lacks the name, so both are dropped.
            var game = DirectStores.ParseEaGames(Storage.Json().DeserializeObject("[{'originOfferId':'O.1','product':{'name':'Kept'}},{'product':{'name':'No id'}},{'originOfferId':'O.2','product':{}}]".Replace('\'', '"'))).Single();
            Assert.True(game.Source == "EA" && game.StoreId == "O.1" && game.Title == "Kept" && Launch.SafeTarget(game.Target));
            // Object rejects a JSON array where an object is expected.
            Assert.Throws<InvalidDataException>(() => DirectStores.Object(Storage.Json().DeserializeObject("[1]")));
        }

        [Fact]
        public void SteamAccountConnectsAndRefreshesThroughTheHelper()
        {
            Environment.SetEnvironmentVariable("STEAM_STANDIN", Path.Combine(Repository, "stubs", "SteamKit2", "network.example.json"));
            // The test output's configuration folder name, such as Debug, is reused to find the
            // helper built for net48.
            var helper = Path.Combine(Repository, "VellaRen", "bin", new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48", "Rally.Steam");
            var codes = new List<byte[]>();
            var connected = DirectStores.Steam(null, codes.Add, CancellationToken.None, helper);
            Assert.NotEmpty(codes);
            Assert.Equal("example-refresh-token", DirectAccounts.Reveal(connected.Account));
            Assert.True(connected.Account.Label == "example_player" && connected.Account.AccountId == "76561197960287930");
            Assert.Equal(new[] { "4010 Lantern Valley steam://rungameid/4010", "4020 Orbit Couriers steam://rungameid/4020" }, connected.Games.Select(g => g.StoreId + " " + g.Title + " " + g.Target));

            // The stored account alone, with no code callback, must sign in again and list the
            // same two games.
            Assert.Equal(2, DirectStores.Steam(connected.Account, null, CancellationToken.None, helper).Games.Count);
            connected.Account.ProtectedToken = DirectAccounts.Protect("wrong");
            Assert.Contains("declined", Assert.Throws<InvalidOperationException>(() => DirectStores.Steam(connected.Account, null, CancellationToken.None, helper)).Message);
        }

        [Fact]
        public async Task EpicAccountFromCodeToOwnedGames()
        {
            var server = new StoreServer { Routes = {
                { "oauth/token", "{'access_token':'access','refresh_token':'refresh','account_id':'epic-1','displayName':'Player'}" },
                { "cursor=next", "{'records':[{'namespace':'ue','catalogItemId':'engine','appName':'UE_5'}],'responseMetadata':{}}" },
                { "items?includeMetadata=true", "{'records':[{'namespace':'sandbox','catalogItemId':'catalog','appName':'Fixture'}],'responseMetadata':{'nextCursor':'next'}}" },
                { "namespace/sandbox/bulk/items?id=catalog", "{'catalog':{'title':'Fixture Game'}}" } } };
            // The first page names nextCursor "next", so a second request follows. Only the
            // Fixture record must become a game; the "ue" record of the second page must not.
            var result = await DirectStores.Epic("code-1", null, CancellationToken.None, server);
            Assert.Contains("grant_type=authorization_code&code=code-1&token_type=eg1", server.Requests[0]);
            var game = result.Games.Single();
            Assert.True(game.StoreId == "Fixture" && game.Title == "Fixture Game" && game.Target == DirectStores.EpicTarget("sandbox", "catalog", "Fixture"));
            Assert.True(result.Account.Source == "Epic" && result.Account.AccountId == "epic-1" && result.Account.Label == "Player" && DirectAccounts.Reveal(result.Account) == "refresh");

            server.Requests.Clear();
            // Without a code, the stored refresh token is sent instead.
            await DirectStores.Epic(null, result.Account, CancellationToken.None, server);
            Assert.Contains("grant_type=refresh_token&refresh_token=refresh", server.Requests[0]);

            var refused = new StoreServer { Status = HttpStatusCode.BadRequest, Routes = { { "oauth/token", "{'errorCode':'not_found'}" } } };
            // A 400 answer from the token endpoint must become an exception that names Epic.
            Assert.Contains("Epic", (await Assert.ThrowsAsync<InvalidOperationException>(() => DirectStores.Epic("old", null, CancellationToken.None, refused))).Message);
        }

        [Fact]
        public async Task EaAccountFromTokenToOwnedGames()
        {
            var server = new StoreServer { Routes = { { "graphql Bearer token", "{'data':{'me':{'player':{'pd':'ea-1','displayName':'Player'},'ownedGameProducts':{'items':[{'originOfferId':'Origin.OFR.1','product':{'name':'Never installed'}}]}}}}" } } };
            // The token goes out as a Bearer header, and an owned game is listed even if it was
            // never installed.
            var result = await DirectStores.EA("token", CancellationToken.None, server);
            Assert.Equal("Never installed", result.Games.Single().Title);
            Assert.True(result.Account.Source == "EA" && result.Account.AccountId == "ea-1" && result.Account.Label == "Player" && DirectAccounts.Reveal(result.Account) == "token");

            var refused = new StoreServer { Status = HttpStatusCode.Unauthorized, Routes = { { "graphql", "{'error':'invalid_token'}" } } };
            // A 401 answer must tell the user to reconnect.
            Assert.Contains("Reconnect", (await Assert.ThrowsAsync<InvalidOperationException>(() => DirectStores.EA("expired", CancellationToken.None, refused))).Message);
        }
    }
}
