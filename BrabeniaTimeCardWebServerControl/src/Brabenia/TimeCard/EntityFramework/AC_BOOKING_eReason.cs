namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// What an access report says (tblAC_BOOKING.eReason): an access allowed or refused, and with a
    /// PIN the same (8, 9), or a PIN key that is locked or no longer valid (10).
    /// </summary>
    public enum AC_BOOKING_eReason
    {
        ALLOWED = 0,
        REFUSED = 1,
        PIN_ALLOWED = 8,
        PIN_REFUSED = 9,
        PIN = 10,
    }
}
