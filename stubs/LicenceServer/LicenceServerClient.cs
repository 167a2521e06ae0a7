// Stand-in for the client of the vendor's licence server (outside). The server confirms licences;
// this stand-in confirms none: it refuses every licence code, test licence request and token.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LicenceDataContracts
{
    public class LicenceServerClient
    {
        public Task<ActivationResult> ActivateAsync(ActivationInput4 input)
        {
            var result = new ActivationResult();
            result.pRefused.AddRange(input.pLicences.Select(t => new Refusal { pLicenceCode = t.pLicenceCode, pReason = RefusalReason.LicenceUnknown }));
            return Task.FromResult(result);
        }

        public Task<ActivationResult> ActivateTestLicenceAsync(ActivationTestLicenceInput2 input)
        {
            var result = new ActivationResult();
            result.pRefused.Add(new Refusal { pLicenceCode = input.uuid, pReason = RefusalReason.TestLicenceRefused });
            return Task.FromResult(result);
        }

        /// <summary>
        /// Renews the tokens (pLicenceCode of a refusal: the token).
        /// </summary>
        public Task<ActivationResult> RenewTokensAsync(IEnumerable<string> tokens)
        {
            var result = new ActivationResult();
            result.pRefused.AddRange(tokens.Select(t => new Refusal { pLicenceCode = t, pReason = RefusalReason.TokenUnknown }));
            return Task.FromResult(result);
        }
    }
}
