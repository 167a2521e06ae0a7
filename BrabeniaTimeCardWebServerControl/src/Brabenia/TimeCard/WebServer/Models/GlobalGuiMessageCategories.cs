namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// What a link in a message leads to (the category of MessageLinkRouter/Index).
    /// </summary>
    public enum GlobalGuiMessageCategories
    {
        AAALREADYAPPROVED = 1,
        AANEGATIVQEUALIFICATION = 2,
        AANOTAPPROVABLE = 3,
        AANOWORKTIME = 4,
        AAVALIDATIONFAILED = 5,
        ABSENCEAPPLICATIONSTATUSCHANGE = 6,
        INCONSISTENTDAYFIXED = 7,
        CORRAPP = 8,
        ILLNESS = 9,
        NOTIFICATION = 10,
    }
}
