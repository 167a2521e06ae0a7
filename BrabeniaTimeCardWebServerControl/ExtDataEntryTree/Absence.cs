namespace ExtDataEntryTree
{
    /// <summary>
    /// An absence (tblABSENCE).
    /// </summary>
    public class Absence
    {
        /// <summary>
        /// Kinds of absences (tblABSENCE.eType).
        /// </summary>
        public enum EAbsenceType
        {
            Holidays = 10,
        }
    }
}
