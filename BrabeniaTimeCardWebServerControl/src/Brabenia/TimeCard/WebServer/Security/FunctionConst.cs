namespace Brabenia.TimeCard.WebServer.Security
{
    /// <summary>
    /// Function numbers the supervisor lists of the absence applications name as constants.
    /// </summary>
    public static class FunctionConst
    {
        /// <summary>The supervisors' view of the applications of others.</summary>
        public const int AbsAppSupervisor = (int)Function.AbsApplConfSupervisor;

        /// <summary>The absence applications (the menu's entry).</summary>
        public const int AbsenceApplications = (int)Function.AbsenceApplication;
    }
}
