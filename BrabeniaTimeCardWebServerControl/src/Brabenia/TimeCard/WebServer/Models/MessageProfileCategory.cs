namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The events a message profile is chosen for (ltblPERSON_MESSAGEPROFILE.Category,
    /// ltblGROUP_MESSAGEPROFILE.Category).
    /// </summary>
    public enum MessageProfileCategory
    {
        AbsenceApplicationCreate = 1,
        AbsenceApplicationReject = 2,
        AbsenceApplicationApprove = 3,
        Inconsistent = 4,
        AbsenceApplicationForwardToNextSupervisor = 5,
        HrNotification = 10,
        AbsenceApplicationCreateReminder = 15,
        AbsenceApplicationForwardToNextSupervisorReminder = 16,
    }
}
