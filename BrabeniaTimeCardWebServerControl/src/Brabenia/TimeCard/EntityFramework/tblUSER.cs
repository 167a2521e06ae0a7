/*
 * Holds a sign-in account that belongs to exactly one person, since refPerson is required. It
 * keeps three kinds of user name, a password hash, lock and failure state, an optional validity
 * period, and two optional rights profiles, a normal and an elevated one.
 */
using System;
using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A user account of a person: how the person signs in and which rights profile applies.
    /// </summary>
    public partial class tblUSER
    {
        public int Id { get; set; }
        public string UserName { get; set; }
        public int refPerson { get; set; }
        public string DomainUserName { get; set; }
        public string EntraUserName { get; set; }
        /// <summary>
        /// Only a hash is stored, never the password itself; its format is not defined here.
        /// </summary>
        public string PasswordHash { get; set; }
        public bool PasswordReseted { get; set; }
        public bool Locked { get; set; }
        /// <summary>
        /// A counter only; this class does not set Locked by itself when the counter grows.
        /// </summary>
        public int FailedLogins { get; set; }
        public DateTime? ValidFrom { get; set; }
        public DateTime? ValidTo { get; set; }
        public int? refUserProfile { get; set; }
        /// <summary>
        /// Second, optional rights profile next to refUserProfile; either may be null.
        /// </summary>
        public int? refUserProfileElevated { get; set; }

        public virtual tblPERSON tblPERSON { get; set; }
        /// <summary>
        /// The account's one-time-password entries; the set starts empty.
        /// </summary>
        public virtual ICollection<tblUSER_TOTP> tblUSER_TOTP { get; set; } = new HashSet<tblUSER_TOTP>();
        public virtual ICollection<tblUSER_HISTORY> tblUSER_HISTORY { get; set; } = new HashSet<tblUSER_HISTORY>();
    }
}
