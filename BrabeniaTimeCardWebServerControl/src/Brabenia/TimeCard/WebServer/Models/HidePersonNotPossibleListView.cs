using System.Collections.Generic;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The roles that stand against hiding a person: Code 28 when there are any.
    /// </summary>
    public class HidePersonNotPossibleListView : ErrorResultView
    {
        public List<HidePersonNotPossibleView> Data { get; set; }
    }
}
