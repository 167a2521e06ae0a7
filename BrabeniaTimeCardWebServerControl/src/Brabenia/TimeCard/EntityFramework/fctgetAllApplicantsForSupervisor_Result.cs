namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A person whose applications a supervisor decides.
    /// </summary>
    public partial class fctgetAllApplicantsForSupervisor_Result
    {
        public int? refPerson { get; set; }
    }
}
