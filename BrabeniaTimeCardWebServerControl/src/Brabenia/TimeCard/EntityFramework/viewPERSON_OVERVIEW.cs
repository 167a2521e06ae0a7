namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A person as the person lists show it (an SQLite view for fctGetPersonView): the personal
    /// number as text (the alphanumeric one, else the number), whether the person has left the
    /// company (Terminated 1), is an employee or a user (1), and the department of today.
    /// </summary>
    public partial class viewPERSON_OVERVIEW
    {
        public int Id { get; set; }
        public long? PersonalNo { get; set; }
        public string PersonNoString { get; set; }
        public string Firstname { get; set; }
        public string Surname { get; set; }
        public bool Deleted { get; set; }
        public int Terminated { get; set; }
        public int IsEmployee { get; set; }
        public int IsUser { get; set; }
        public string Department { get; set; }
    }
}
