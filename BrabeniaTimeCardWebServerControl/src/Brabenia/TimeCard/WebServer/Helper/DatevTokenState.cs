/*
 * Holds the DATEV access and refresh tokens with their expiry times for sharing between requests;
 * the refresh handler holds Sync, a single-entry semaphore, while reading or changing them.
 */
using System;
using System.Threading;

namespace Brabenia.TimeCard.WebServer.Helper
{
    public sealed class DatevTokenState
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }

        public DateTimeOffset AccessTokenExpiration { get; set; }
        public DateTimeOffset RefreshTokenExpiration { get; set; }

        public SemaphoreSlim Sync { get; } = new SemaphoreSlim(1, 1);

        public void Clear()
        {
            AccessToken = null;
            RefreshToken = null;
            // MinValue expirations make the handler's expiry check treat a cleared state as
            // expired.
            AccessTokenExpiration = DateTimeOffset.MinValue;
            RefreshTokenExpiration = DateTimeOffset.MinValue;
        }
    }
}
