namespace Brabenia.TimeCard.Core.Totp
{
    /// <summary>
    /// The hash function of a one-time code.
    /// </summary>
    public enum Digest
    {
        Sha1,
        Sha256,
        Sha512,
    }
}
