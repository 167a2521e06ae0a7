namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The numbers of the device types (tblDEVICE.eType) queries compare with (an SQLite view of
    /// one row): the Terminal 3 and its small form, the Terminal 3 Mini.
    /// </summary>
    public partial class eDeviceType
    {
        public int Id { get; set; }
        public int Terminal3 { get; set; }
        public int T3Light { get; set; }
    }
}
