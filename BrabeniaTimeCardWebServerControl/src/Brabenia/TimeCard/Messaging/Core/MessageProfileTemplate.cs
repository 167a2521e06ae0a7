namespace Brabenia.TimeCard.Messaging.Core
{
    /// <summary>
    /// The events a message profile is chosen for (ltblPERSON_MESSAGEPROFILE.Category,
    /// ltblGROUP_MESSAGEPROFILE.Category).
    /// </summary>
    public enum MessageProfileTemplate
    {
        tpTemplateAllowsVacation = 1,
        tpTemplateAllowsRejected = 2,
        tpTemplateAllowsAccepted = 3,
        tpTemplateAllowsInconsistent = 4,
        tpTemplateAllowsWaiting = 5,
        tpTemplateAllowsTimenotification = 10,
        tpTemplateAllowsVacationReminder = 15,
        tpTemplateAllowsWaitingReminder = 16,
    }
}
