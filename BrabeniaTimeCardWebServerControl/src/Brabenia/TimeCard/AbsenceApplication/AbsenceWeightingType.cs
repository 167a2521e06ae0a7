namespace Brabenia.TimeCard.AbsenceApplication
{
    /// <summary>
    /// How an absence is weighed (tblABSENCE.WeightingType): FIXED credits working time in hours,
    /// so an application for it must fit beside the absences booked on its days.
    /// </summary>
    public enum AbsenceWeightingType
    {
        NONE = 0,
        FIXED = 1,
    }
}
