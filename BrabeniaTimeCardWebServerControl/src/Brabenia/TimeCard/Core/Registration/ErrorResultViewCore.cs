namespace Brabenia.TimeCard.Core.Registration
{
    /// <summary>
    /// The outcome of saving the registration data: Code 0 is success, Text the message.
    /// </summary>
    public class ErrorResultViewCore
    {
        public int Code { get; set; }
        public string Text { get; set; }
    }
}
