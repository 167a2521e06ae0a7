namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A person a message profile tells of an application.
    /// </summary>
    public partial class fctGetRecieverIds_Result
    {
        public int ids { get; set; }
    }
}
