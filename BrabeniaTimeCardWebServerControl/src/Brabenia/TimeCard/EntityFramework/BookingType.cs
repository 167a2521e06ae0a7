namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The kinds of booking (tblBOOKING.eType), under the names the pages give them: 1 come, 2 go,
    /// 3 project (begin or end, as its tblPROJECT_BOOKING says), 5 absence (one booking a day), 6
    /// absence application, 7 go and 9 come with a reason, the day's rules 10 (no automatic break),
    /// 11 (own evaluation span, tblBOOKING_EVAL) and 12 (no profile recognition), 13 and 14 come and
    /// go the system added, 32 holiday ban. Project end has 4, which the edit form uses
    /// (BookingDetailsView.Type) and no booking is stored with.
    /// </summary>
    public enum BookingType
    {
        Coming = 1,
        Come = Coming,
        Present = Coming,
        WorkBegin = Coming,
        ComingBooking = Coming,
        CameIncludingReason = Coming,

        Going = 2,
        Go = Going,
        Absent = Going,
        WorkEnd = Going,
        GoingBooking = Going,
        AlreadygWentExcludingReason = Going,

        ProjectBooking = 3,
        ProjectStart = ProjectBooking,
        ProjectBegin = ProjectBooking,
        PrjBeginn = ProjectBooking,
        ProjectBeginBooking = ProjectBooking,

        ProjectEnd = 4,
        PrjEnd = ProjectEnd,
        ProjectEndBooking = ProjectEnd,

        Absence = 5,
        AbsenceBooking = Absence,
        AttendanceAbsence = Absence,

        AbsenceRequest = 6,
        Application = AbsenceRequest,

        GoingWithReason = 7,
        AbsentReason = GoingWithReason,
        AbsenceEndWithReason = GoingWithReason,
        GoingAbsenceBooking = GoingWithReason,
        AbsenceAbsenceBooking = GoingWithReason,

        PresentReason = 9,
        AbsenceBeginWithReason = PresentReason,
        ComingAbsenceBooking = PresentReason,
        GoWithReasonPresencecard = PresentReason,

        NoAutomaticBreakAllUsers = 10,
        Break = NoAutomaticBreakAllUsers,
        AutomaticPause = NoAutomaticBreakAllUsers,

        NoEvaluation = 11,
        BookingInfo = NoEvaluation,
        ProfilePause = NoEvaluation,

        NoProfileRecognition = 12,
        ProfileReco = NoProfileRecognition,

        SystemgeneratedComing = 13,
        SystemgeneratedGoing = 14,

        HolidayBan = 32,
        HolidayBanBooking = HolidayBan,

        // Names of the time recording page: come, go, the end of a project, and a
        // benefit in kind booked at a terminal.
        ComeTime = Coming,
        LeaveTime = Going,
        ProjectStop = ProjectEnd,
        BenefitsInKind = 15,
        // The names the correction applications give them.
        SingleClockingIn = Coming,
        SingleClockingOut = Going,
        ProjectStarting = ProjectBooking,
        AbsenceStarting = AbsenceBeginWithReason,
        AbsenceEnding = AbsenceEndWithReason,
        BreakBookingWithoutDuration = NoAutomaticBreakAllUsers,
        OCTIntervall = NoEvaluation,
        // The time bookings (come, go, come with a reason) and project bookings the
        // illness page looks for on the days of a sick note.
        Clock = Coming,
        GoGo = Going,
        Training = PresentReason,
        ProjectSwitch = ProjectBooking,
    }
}
