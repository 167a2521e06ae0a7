namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// An absence (leave, illness, …); eType tells its kind. It counts as working time or not, may be
    /// booked by the person alone (AllowedSelf), asked for (AllowedAbsApp), given as the reason of a
    /// come or go (AllowedAbsBooking) and booked by hand (AllowedAbsManual); WeightingType 1 weighs it
    /// in hours.
    /// </summary>
    public partial class tblABSENCE
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int eType { get; set; }
        public int OrderNo { get; set; }
        public bool IsWorkingTime { get; set; }
        public bool AllowedSelf { get; set; }
        public bool AllowedAbsApp { get; set; }
        public bool AllowedAbsBooking { get; set; }
        public bool AllowedAbsManual { get; set; }
        public int WeightingType { get; set; }
        public int RGB { get; set; }
        public bool AlsoIllness { get; set; }
    }
}
