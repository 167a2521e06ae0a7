/*
 * Maps a class of calculation templates; its collection starts as an empty set, so templates can
 * be added without a null check.
 */
using System;
using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A class of calculation templates.
    /// </summary>
    public partial class tblCLASS
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public virtual ICollection<tblCALCULATION> tblCALCULATION { get; set; } = new HashSet<tblCALCULATION>();
    }
}
