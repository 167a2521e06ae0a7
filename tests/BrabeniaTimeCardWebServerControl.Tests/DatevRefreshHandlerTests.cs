/*
 * Each test sends requests through an HttpClient whose handler is DatevRefreshHandler, sharing one
 * DatevTokenState with it, against a LocalHttpServer that records what arrives. The same local
 * server plays both the API and the token endpoint. The tests check the headers the handler adds,
 * a single refresh of an expiring token and the failure when the refresh answer lacks a refresh
 * token.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Brabenia.TimeCard.WebServer.Helper;
using Duende.IdentityModel.OidcClient;
using Xunit;

namespace BrabeniaTimeCardWebServerControl.Tests
{
    public class DatevRefreshHandlerTests
    {
        /// <summary>
        /// The provider information is given directly, so the token endpoint is the local server's
        /// "token" path. The key set is empty.
        /// </summary>
        private static OidcClient Client(string authority) => new OidcClient(new OidcClientOptions
        {
            ClientId = "tc-client",
            Authority = authority,
            ProviderInformation = new ProviderInformation
            {
                IssuerName = authority,
                AuthorizeEndpoint = authority + "authorize",
                TokenEndpoint = authority + "token",
                KeySet = new Duende.IdentityModel.Jwk.JsonWebKeySet()
            }
        });

        [Fact]
        public async Task ValidTokenIsSentAsBearerWithClientId()
        {
            // The pairs are recorded in request order, so seen[0] is the first call and seen[1]
            // the second.
            var seen = new List<(string auth, string clientId)>();
            using (var api = new LocalHttpServer(r => { seen.Add((r.Headers["Authorization"], r.Headers["X-DATEV-Client-Id"])); return "{}"; }))
            {
                // The token expires in ten minutes, so it is used as it stands and no refresh is
                // expected.
                var tokens = new DatevTokenState { AccessToken = "at-1", RefreshToken = "rt-1", AccessTokenExpiration = DateTimeOffset.Now.AddMinutes(10) };
                var http = new HttpClient(new DatevRefreshHandler(Client(api.BaseUrl), tokens));
                await http.GetAsync(api.BaseUrl + "payroll");
                var own = new HttpRequestMessage(HttpMethod.Get, api.BaseUrl + "payroll");
                // A client id set by the caller is kept: the assertion below expects
                // "other-client", not the configured "tc-client".
                own.Headers.Add("X-DATEV-Client-Id", "other-client");
                await http.SendAsync(own);
            }
            Assert.Equal(("Bearer at-1", "tc-client"), seen[0]);
            Assert.Equal(("Bearer at-1", "other-client"), seen[1]);
        }

        [Fact]
        public async Task ExpiringTokenIsRefreshedOnceAndReplaced()
        {
            int refreshes = 0;
            string apiAuth = null;
            using (var server = new LocalHttpServer(r =>
            {
                if (r.Url.AbsolutePath == "/token")
                {
                    refreshes++;
                    // With expires_in 3600, the new token lasts an hour. This is why the second
                    // request needs no refresh and why the expiry checked below is more than 50
                    // minutes away.
                    return "{\"access_token\":\"at-2\",\"refresh_token\":\"rt-2\",\"token_type\":\"Bearer\",\"expires_in\":3600}";
                }
                apiAuth = r.Headers["Authorization"];
                return "{}";
            }))
            {
                // Expiring in 30 seconds counts as due, so the handler refreshes before the first
                // request.
                var tokens = new DatevTokenState { AccessToken = "at-1", RefreshToken = "rt-1", AccessTokenExpiration = DateTimeOffset.Now.AddSeconds(30) };
                var http = new HttpClient(new DatevRefreshHandler(Client(server.BaseUrl), tokens));
                await http.GetAsync(server.BaseUrl + "payroll");
                await http.GetAsync(server.BaseUrl + "payroll");

                Assert.Equal(1, refreshes);
                Assert.Equal("Bearer at-2", apiAuth);
                // The state object is updated in place, so the caller's instance sees the rotated
                // refresh token.
                Assert.Equal("rt-2", tokens.RefreshToken);
                Assert.True(tokens.AccessTokenExpiration > DateTimeOffset.Now.AddMinutes(50));
            }
        }

        [Fact]
        public async Task RefreshWithoutNewRefreshTokenFails()
        {
            // Every path, the token path included, gets this answer, which has no refresh_token.
            using (var server = new LocalHttpServer(r => "{\"access_token\":\"at-2\",\"token_type\":\"Bearer\",\"expires_in\":3600}"))
            {
                var tokens = new DatevTokenState();
                // The exception asserted below shows that the cleared state makes the handler
                // refresh before the first request.
                tokens.Clear();
                tokens.RefreshToken = "rt-1";
                var http = new HttpClient(new DatevRefreshHandler(Client(server.BaseUrl), tokens));
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => http.GetAsync(server.BaseUrl + "payroll"));
                Assert.Contains("kein neues Refresh Token", error.Message);
                // After the failed refresh, the old refresh token is left in place.
                Assert.Equal("rt-1", tokens.RefreshToken);
            }
        }
    }
}
