namespace Brabenia.TimeCard.AbsenceApplication
{
    /// <summary>
    /// What was done with an absence application (tblABSAPP_HISTORY.eActionType).
    /// </summary>
    public enum AbsAppActionType
    {
        Create = 1,
        Approve = 2,
        Forward = 3,
        Reject = 4,
        Change = 5,
        Modify = 6,
        Cancel = 7,
        Undo = 8,
        Delete = 9,
    }
}
