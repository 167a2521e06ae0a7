using System.Linq;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The installation's registration: the customer's registration data and the partner's.
    /// </summary>
    public partial class TIMECARDEntities
    {
        /// <summary>
        /// The customer's registration data: the latest that belongs to no partner.
        /// </summary>
        public tblREGISTRATIONDATA GetClientRegistrationData()
        {
            return tblREGISTRATIONDATA.Where(t => !t.tblPARTNER.Any()).OrderByDescending(t => t.Id).FirstOrDefault();
        }

        /// <summary>
        /// The partner who looks after the installation (the latest), or null.
        /// </summary>
        public tblPARTNER GetPartner()
        {
            return tblPARTNER.OrderByDescending(t => t.Id).FirstOrDefault();
        }

        /// <summary>
        /// The partner's registration data, or null.
        /// </summary>
        public tblREGISTRATIONDATA GetIntermediaryRegistrationData()
        {
            return GetPartner()?.tblREGISTRATIONDATA;
        }
    }
}
