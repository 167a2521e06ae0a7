namespace TcCore.Licence
{
    /// <summary>
    /// What became of a licence or token in a licence check.
    /// </summary>
    public enum ErrorCode
    {
        OK,
        UNEXPECTED,
        LIC_EXPIRED,
        TOKEN_EXPIRED,
        TOKEN_UNKNOWN,
        SKIP,
        NUT_SERVICE_CONFLICT,
    }
}
