/*
 * Attaches a DATEV bearer token and a client id header to each outgoing request, first refreshing
 * the token through the OIDC client when it is close to expiry. The shared DatevTokenState holds
 * the tokens, and its semaphore lets only one request refresh at a time, so waiting requests then
 * reuse the newly stored token.
 */
using Duende.IdentityModel.OidcClient;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Brabenia.TimeCard.WebServer.Helper
{
    internal sealed class DatevRefreshHandler : DelegatingHandler
    {
        private readonly OidcClient client;
        private readonly DatevTokenState tokens;
        private DateTimeOffset expires;

        public DatevRefreshHandler(OidcClient client, DatevTokenState tokens)
            : base(new HttpClientHandler())
        {
            this.client = client;
            this.tokens = tokens;
        }

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            // The semaphore is taken before the expiry is read, so concurrent requests queue here
            // and see the updated expiration instead of each starting a refresh.
            await tokens.Sync.WaitAsync(cancellationToken);
            string accessToken;

            try
            {
                // Wenn noch eine Minute gültig ist, normal weiterarbeiten.
                if (DateTimeOffset.Now.AddMinutes(1) >= tokens.AccessTokenExpiration)
                {
                    // The refresh runs once less than a minute is left, for example with expiry at
                    // 10:00:30 and now 09:59:45, since 10:00:45 >= 10:00:30.
                    var refreshed = await client.RefreshTokenAsync(
                        tokens.RefreshToken);

                    if (refreshed.IsError)
                    {
                        throw new InvalidOperationException(
                            "DATEV Token-Refresh fehlgeschlagen: " +
                            refreshed.Error);
                    }

                    // Failing here keeps the stored refresh token from being overwritten with an
                    // empty one.
                    if (string.IsNullOrWhiteSpace(refreshed.RefreshToken))
                    {
                        throw new InvalidOperationException(
                            "DATEV hat kein neues Refresh Token geliefert.");
                    }

                    tokens.AccessToken = refreshed.AccessToken;

                    // Altes Refresh Token ist nach Erfolg ungültig.
                    tokens.RefreshToken = refreshed.RefreshToken;

                    // With ExpiresIn of 3600 the new expiry is one hour after the local time the
                    // response was handled.
                    tokens.AccessTokenExpiration =
                        DateTimeOffset.Now.AddSeconds(refreshed.ExpiresIn);
                }

                // The token is copied while the lock is still held, so the header gets one
                // consistent value.
                accessToken = tokens.AccessToken;
            }
            finally
            {
                // Released in finally, so a failed refresh does not leave the semaphore held and
                // block every later request.
                tokens.Sync.Release();
            }

            request.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", accessToken);

            // Only added when the caller has not set it, since Add would append a second value.
            if (!request.Headers.Contains("X-DATEV-Client-Id"))
            {
                request.Headers.Add(
                    "X-DATEV-Client-Id",
                    client.Options.ClientId);
            }

            return await base.SendAsync(request, cancellationToken);
        }
    }
}
