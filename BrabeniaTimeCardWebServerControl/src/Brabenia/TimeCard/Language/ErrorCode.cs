namespace Brabenia.TimeCard.Language
{
    /// <summary>
    /// The messages of the licence pages, by code; ErrormessageHelper gives their texts.
    /// </summary>
    public enum ErrorCode
    {
        TEXTKEY_TOKENRENEWAL_RESULT,
        TEXTKEY_TOKENRENEWAL_SUCCESS,
        TEXTKEY_TOKENRENEWAL_UNKNOWN,
        TEXTKEY_TOKENRENEWAL_LIC_EXPIRED,
        TEXTKEY_TOKENRENEWAL_TOKEN_UNAVAILABLE,
        TEXTKEY_TOKENRENEWAL_TOKEN_UNKNOWN,
        EXCEPTION_TOKENRENEWAL,
        EXCEPTION_LICSERVER_409CONFLICT,
        LICSERVER_LICENCE_UNKNOWN,
        LICSERVER_TESTLICENCE_REFUSED,
    }
}
