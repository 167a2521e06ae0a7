using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// When the rights of the current user last changed.
    /// </summary>
    public class UserProfileChangeView
    {
        public DateTime UserChanged { get; set; }
        public DateTime UserProfileChanged { get; set; }
    }
}
