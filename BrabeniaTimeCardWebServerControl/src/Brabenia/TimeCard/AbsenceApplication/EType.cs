namespace Brabenia.TimeCard.AbsenceApplication
{
    /// <summary>
    /// Kinds of absences (tblABSENCE.eType), as the change page names them: the public holiday.
    /// </summary>
    public enum EType : byte
    {
        等価振出の年月日 = AbsenceType.PHOLIDAY,
    }
}
