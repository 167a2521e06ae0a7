namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// What else is known of a booking: the person who made it, the device (TerminalName), a
    /// comment, the position (LocationX longitude, LocationY latitude, Accuracy in metres) and a
    /// picture taken at the booking.
    /// </summary>
    public partial class tblBOOKING_EXT
    {
        public int Id { get; set; }
        public int refBooking { get; set; }
        public int? refExecutingPerson { get; set; }
        public string TerminalName { get; set; }
        public string Description { get; set; }
        public double? LocationX { get; set; }
        public double? LocationY { get; set; }
        public double? Accuracy { get; set; }
        public byte[] Image { get; set; }
    }
}
