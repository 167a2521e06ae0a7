namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// Where a booking was made (tblBOOKING.eSubSystem): 1 the program itself, 2 an absence
    /// application, 3 the browser, 6 the app, 7 a terminal, 11 the app without connection.
    /// </summary>
    public enum SubSystem
    {
        TimeCard = 1,
        APP = 2,
        WWW = 3,
        MobileApp = 6,
        ApiMobile = MobileApp,
        BookingMachine = 7,
        MobileAppOffline = 11,
        AppMobileOffline = MobileAppOffline,
    }
}
