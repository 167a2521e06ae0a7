namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The signed-in user: the user's person, and the person the user stands in for while acting
    /// as deputy.
    /// </summary>
    public partial class viewLOGINDATA
    {
        public int UserId { get; set; }
        public int PersonId { get; set; }
        public string UserName { get; set; }
        public int? PersonDeputyId { get; set; }
    }
}
