namespace TcEntity
{
    /// <summary>
    /// The kind of an e-mail address of a group (tblEMAIL.eMailAddressType).
    /// </summary>
    public enum eMailAddressType
    {
        ExchangeSync = 6,
    }
}
