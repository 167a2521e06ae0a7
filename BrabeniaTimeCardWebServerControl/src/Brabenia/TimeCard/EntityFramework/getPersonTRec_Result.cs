namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A personal time-recording profile of a person.
    /// </summary>
    public partial class getPersonTRec_Result
    {
        public int? refTRecProfile { get; set; }
    }
}
