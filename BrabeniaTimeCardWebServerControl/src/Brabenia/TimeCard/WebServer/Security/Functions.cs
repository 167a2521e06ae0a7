namespace Brabenia.TimeCard.WebServer.Security
{
    /// <summary>
    /// The rights as the calculation template page names them: its functions (TcFunctions) and
    /// what it may do with them (May…), each the Function or Operation of the same meaning.
    /// </summary>
    public static class Functions
    {
        public static class TcFunctions
        {
            /// <summary>The calculation templates (the menu's entry).</summary>
            public const Function EvalAccGeneral = Function.CalcTemplate;

            /// <summary>Absence requests.</summary>
            public const Function AbsenceRequest = Function.ABSENCE_REQUEST;

            /// <summary>Recalculating balances (the menu's entry: working profiles, Assignment).</summary>
            public const Function RecalculationFull = Function.WorkingProfile;
        }

        public const Operation MayReadData = Operation.READ;
        public const Operation MayInsertData = Operation.CREATE;
        public const Operation MayUpdateData = Operation.UPDATE;
        public const Operation MayDeleteData = Operation.DELETE;
        public const Operation MayExecuteCalculationRecalc = Operation.Assignment;
    }
}
