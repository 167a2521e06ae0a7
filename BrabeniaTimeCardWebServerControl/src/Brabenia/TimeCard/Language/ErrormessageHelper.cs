namespace Brabenia.TimeCard.Language
{
    /// <summary>
    /// The texts of the message codes (TextResource, under the code's name).
    /// </summary>
    public static class ErrormessageHelper
    {
        public static string GetErrorMessage(ErrorCode code)
        {
            return TextResource.ResourceManager.GetString(code.ToString(), TextResource.Culture) ?? code.ToString();
        }
    }
}
