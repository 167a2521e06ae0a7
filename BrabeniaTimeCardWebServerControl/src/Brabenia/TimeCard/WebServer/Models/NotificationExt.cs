namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The events a message profile is chosen for (ltblPERSON_MESSAGEPROFILE.Category,
    /// ltblGROUP_MESSAGEPROFILE.Category).
    /// </summary>
    public enum NotificationExt
    {
        AbsAppCreate = 1,
        AbsAppReject = 2,
        AbsAppApprove = 3,
        Inconsistent = 4,
        AbsAppNextSupervisor = 5,
        Notifications = 10,
        AbsAppCreateReminder = 15,
        AbsAppNextSupervisorReminder = 16,
    }
}
