/*
 * Holds a named rights profile that user accounts point to. The functions it grants are link rows
 * in ltblUSERPROFILE_FUNCTION.
 */
using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A rights profile that users are given.
    /// </summary>
    public partial class tblUSERPROFILE
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Starts empty; tblUSER refers to profiles through refUserProfile and
        /// refUserProfileElevated.
        /// </summary>
        public virtual ICollection<tblUSER> tblUSER { get; set; } = new HashSet<tblUSER>();
        public virtual ICollection<ltblUSERPROFILE_FUNCTION> ltblUSERPROFILE_FUNCTION { get; set; } = new HashSet<ltblUSERPROFILE_FUNCTION>();
    }
}
