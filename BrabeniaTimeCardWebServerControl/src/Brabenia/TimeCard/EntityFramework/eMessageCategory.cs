namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A category of messages that message profiles are chosen for.
    /// </summary>
    public partial class eMessageCategory
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
