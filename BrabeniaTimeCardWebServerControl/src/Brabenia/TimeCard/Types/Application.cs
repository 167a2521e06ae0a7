namespace Brabenia.TimeCard.Types
{
    /// <summary>
    /// The parts of the program.
    /// </summary>
    public static class Application
    {
        /// <summary>
        /// Where a booking was made (tblBOOKING.eSubSystem, see EntityFramework.SubSystem).
        /// </summary>
        public enum eSubSystem
        {
            Timerecording = EntityFramework.SubSystem.TimeCard,
        }
    }
}
