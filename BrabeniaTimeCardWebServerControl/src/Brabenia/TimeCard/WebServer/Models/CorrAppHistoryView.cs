using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// An entry of a correction application's history: who did what (ActionType, see
    /// CorrAppActionType), when, with what comment.
    /// </summary>
    public class CorrAppHistoryView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int ActionType { get; set; }
        public DateTime ActionTime { get; set; }
        public string Description { get; set; }
    }
}
