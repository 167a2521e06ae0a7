namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A working profile: core times, breaks and target times.
    /// </summary>
    public partial class tblWORKING_PROFILE
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool Active { get; set; }
        public int eTargetType { get; set; }
        public int BeginAddHours { get; set; }
    }
}
