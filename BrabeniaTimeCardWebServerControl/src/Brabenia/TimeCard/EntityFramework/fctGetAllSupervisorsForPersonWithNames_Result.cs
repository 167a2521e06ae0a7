namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A supervisor who decides the absence applications of a person, at the level queueNo.
    /// </summary>
    public partial class fctGetAllSupervisorsForPersonWithNames_Result
    {
        public int? queueNo { get; set; }
        public int? refSupervisor { get; set; }
        public string SupervisorFirstname { get; set; }
        public string SupervisorSurname { get; set; }
    }
}
