using System;

namespace eAU_Entity.EntityFramework
{
    /// <summary>
    /// A named configuration value of the eAU side (e.g. "Secret" for the eAU manager's sign-in).
    /// </summary>
    public partial class tblCONFIGURATION
    {
        public int Id { get; set; }
        public string Key { get; set; }
        public string StringValue { get; set; }
        public DateTime? TimestampValue { get; set; }
    }
}
