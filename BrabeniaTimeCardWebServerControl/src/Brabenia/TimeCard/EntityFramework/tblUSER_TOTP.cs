using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The second sign-in factor of a user: the shared secret, a secret being enrolled, and the last code used.
    /// </summary>
    public partial class tblUSER_TOTP
    {
        public int Id { get; set; }
        public int refUser { get; set; }
        public string Secret { get; set; }
        public DateTime? Created { get; set; }
        public string SecretTemp { get; set; }
        public DateTime? CreatedTemp { get; set; }
        public bool Required { get; set; }
        public string LastToken { get; set; }
        public DateTime? LastLogin { get; set; }
        public int FailCounter { get; set; }

        public virtual tblUSER tblUSER { get; set; }
    }
}
