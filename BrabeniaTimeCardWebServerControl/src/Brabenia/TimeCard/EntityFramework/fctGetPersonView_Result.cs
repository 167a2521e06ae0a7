namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A person of fctGetPersonView: numbers, names, state (0 active, 1 left the company), roles
    /// (employee, user), department, and whether the person is an employee.
    /// </summary>
    public partial class fctGetPersonView_Result
    {
        public int? id { get; set; }
        public long personNo { get; set; }
        public string PersonNoString { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public string Name { get; set; }
        public int? state { get; set; }
        public int Roles { get; set; } // 1 employee, 2 user
        public string Department { get; set; }
        public bool? IsEmployee { get; set; }
    }
}
