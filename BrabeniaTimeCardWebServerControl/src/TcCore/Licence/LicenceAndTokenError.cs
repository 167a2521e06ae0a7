namespace TcCore.Licence
{
    /// <summary>
    /// The outcome of a licence check for one token (Value: the token).
    /// </summary>
    public class LicenceAndTokenError
    {
        public string Value { get; set; }
        public ErrorCode ReasonId { get; set; }
    }
}
