/*
 * Kiota access-token provider that hands back one fixed token string for every request, whatever
 * the URI or extra context.
 */
using Microsoft.Kiota.Abstractions.Authentication;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Brabenia.TimeCard.WebServer.Helper
{
    public class TokenProvider : IAccessTokenProvider
    {

        public  string token { get; set; }


        public TokenProvider(string t)
        {
            token = t;
        }

        public Task<string> GetAuthorizationTokenAsync(Uri uri, Dictionary<string, object> additionalAuthenticationContext = null, CancellationToken cancellationToken = default)
        {
            // The property is read on each call, so assigning token later changes what the
            // following requests send.
            return Task.FromResult(token);
        }

        public AllowedHostsValidator AllowedHostsValidator { get; }
    }
}
