namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A recognition profile: how bookings are recognised as working time.
    /// </summary>
    public partial class tblWORKING_PROFILE_RECOGNITION
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
