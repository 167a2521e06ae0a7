namespace TcEntity
{
    /// <summary>
    /// The kind of a calendar address of a group (tblCALENDAR_ADDRESS.eCalendarAddressType).
    /// </summary>
    public enum eCalendarAddressType
    {
        ExchangeSync = 3,
    }
}
