namespace Brabenia.TimeCard.AbsenceApplication
{
    /// <summary>
    /// What a version of an absence application asks for (tblABSAPP_DETAILS.eType): the absence,
    /// a change of the absence while it is open, a modification of the granted absence, or its
    /// cancellation (clearance).
    /// </summary>
    public enum AbsAppTyp
    {
        CREATE_TYP = 1,
        CHANGE_TYP = 2,
        MODIFY_TYP = 3,
        CLEARANCE_TYP = 4,
    }
}
