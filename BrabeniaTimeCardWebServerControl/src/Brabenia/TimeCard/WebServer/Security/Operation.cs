using System;

namespace Brabenia.TimeCard.WebServer.Security
{
    /// <summary>
    /// What a right allows on a function, as bits. The pages name the same bit in several ways
    /// (READ, Read, Show, View); the combined names hold every bit they list, and a request for a
    /// combination is allowed only when every bit in it is held.
    /// </summary>
    [Flags]
    public enum Operation
    {
        NONE = 0,

        READ = 1,
        Read = READ,
        Show = READ,
        View = READ,
        Select = READ,
        Lesen = READ,
        List = READ,
        ViewHistory = READ,
        READ_FROM_PUBLIC = READ,
        OP_VIEW = READ,
        Leserechte = READ,
        tcRead = READ,
        Access = READ,
        VIEW_OVERVIEW = READ,

        UPDATE = 1 << 1,
        MODIFY = UPDATE,
        Write = UPDATE,
        Update = UPDATE,
        Edit = UPDATE,
        Change = UPDATE,
        Schreiben = UPDATE,
        UPDATE_UsernameHistory = UPDATE,
        DFWEdit = UPDATE,
        Modify = UPDATE,
        OP_UPDATE = UPDATE,
        Ändern = UPDATE,
        tcUpdate = UPDATE,

        CREATE = 1 << 2,
        Create = CREATE,
        INSERT = CREATE,
        Insert = CREATE,
        Add = CREATE,
        OP_INSERT = CREATE,
        Neuanlagen = CREATE,
        tcInsert = CREATE,
        New = CREATE,
        INSERT_NEW = CREATE,

        DELETE = 1 << 3,
        Delete = DELETE,
        OP_DELETE = DELETE,
        Löschen = DELETE,
        tcDelete = DELETE,

        Execute = 1 << 4,
        Ausführen = Execute,
        Print = Execute,
        EXECUTABLE = Execute,
        Confirmation = 1 << 5,
        Rights = 1 << 6,
        Assign = 1 << 7,
        Assignment = Assign,
        ChangeStandardSetting = 1 << 8,
        ShowTasks = 1 << 9,
        Contact = 1 << 10,
        ExecuteSet = 1 << 11,
        ExecuteAdmin = 1 << 12,
        ExecutePartial = 1 << 13,
        ExecuteReverse = 1 << 14,
        Recalc = 1 << 15,
        Process = Recalc,
        System = Recalc,

        // The scope of a right (ltblUSERPROFILE_FUNCTION.OnlySelfEntries / OnlyInferiorEntries):
        // the entries of the user alone, of the user and the persons the user leads, or of all.
        OnlySelfEntries = 1 << 16,
        OnlyInferiorEntries = 1 << 17,
        AllEntries = 1 << 18,
        Alle = AllEntries,
        ViewAll = AllEntries,
        ViewHistoryOthers = AllEntries,
        READ_FROM_ALL = AllEntries,
        ADMINISTRATE_UsernameHistory = AllEntries,
        DFWSearch = AllEntries,
        READ_ALL = AllEntries,
        READ_ORG = READ,
        // Pairs of rights the pages hand to GetAllowedPersons: the right over the persons the
        // user leads (held with reading) and the right over everyone (the right to all entries).
        OTHER_PERSON = READ,
        OTHER_PERSON_OLDDATA = AllEntries,
        ReadOtherPersonLimited = READ,
        ReadOtherPersonAll = AllEntries,
        // The notification manager: timesheet manager (the led persons), personnel file (everyone).
        FUNCTION02 = READ,
        FUNCTION05 = AllEntries,

        // Further names of the bookings pages: reading, approving, recalculating, and the scope
        // of the persons an action may concern (those the user leads: the right to read; all).
        AccessRead = READ,
        Order1 = READ,
        Order2 = Recalc,
        Release = Confirmation,
        READ_GROUP = READ,
        ViewGroup = READ,
        ViewSuperior = READ,
        Order3 = READ,
        AddOtherPerson = READ,
        Update_allocated = READ,
        InsertForEmployees = READ,
        MonadminView = READ,
        UsersReadAll = READ,
        All = AllEntries,
        Order4 = AllEntries,
        Update_all = AllEntries,
        InsertForAll = AllEntries,
        WriteForeign = AllEntries,
        EditReview = AllEntries,
        MonadminChange = AllEntries,
        AdminsReadAll = AllEntries,

        // The names of the device and access-control pages; of the persons an action
        // may concern, those of the user's own employees (the led persons) are the right to read,
        // all persons AllEntries.
        Display = READ,
        FUNCTION_READ = READ,
        WRITE = UPDATE,
        FUNCTION_CREATE = CREATE,
        OPR_ITEM_ACCESS_EXECUTE = Execute,
        OWN = READ,
        FUNCTION_SPECIAL_4 = READ,
        REQ = AllEntries,
        FUNCTION_SPECIAL_2 = AllEntries,
        Update1 = AllEntries,
        Update2 = AllEntries,

        ReadWrite = READ | UPDATE,
        Add_Edit = CREATE | UPDATE,
        Edit_Add_Delete = UPDATE | CREATE | DELETE,
        Edit_Add_Delete_Execute = Edit_Add_Delete | Execute,
        Edit_Add_Delete_Confirmation = Edit_Add_Delete | Confirmation,
        Show_Edit_Add_Delete = READ | Edit_Add_Delete,
        Show_Edit_Add_Delete_Confirmation = Show_Edit_Add_Delete | Confirmation,
        Recalc_Execute = Recalc | Execute,

        // Names of the time recording pages: reading, changing, confirming, printing
        // and customizing, and the scope of the persons an action may concern (those the user
        // leads: the right to read; all: AllEntries).
        VIEW = READ,
        read = READ,
        list = READ,
        update = UPDATE,
        EDIT = UPDATE,
        CONFIRM = Confirmation,
        PRINT = Execute,
        EXPORT = Execute,
        Customize = ChangeStandardSetting,
        Elevated = READ,
        Roles = AllEntries,
        ShowDataForOwnGroup = READ,
        ShowDataOfEveryone = AllEntries,
        EmployeesOfOtherCostCentersOrDivisions = READ,
        EmployeesOfOtherDepartmentsOrAllEmployees = AllEntries,
        _057 = READ,
        _058 = READ,
        _039 = AllEntries,
        _040 = AllEntries,
        procedure = AllEntries,
        // Names of the absence application and planner pages: showing, changing,
        // approving (Confirmation), and the scope of the persons concerned (the own and led
        // persons: the right to read; all persons: AllEntries).
        DISPLAY = READ,
        Anzeigen = READ,
        INQUIRY = READ,
        Calendar = READ,
        ZeitsaldoAendern = UPDATE,
        ModifyAll = UPDATE,
        APPROVE = Confirmation,
        確認 = Confirmation,
        APPROVEOWN = READ,
        ADMIN_DEPT = READ,
        SUBORDINATES = READ,
        Personalverwaltung = READ,
        Leader = READ,
        OtherMasks = READ,
        Approve = READ,
        DISPLAYAPPROVED = AllEntries,
        ADMIN_ALLINST = AllEntries,
        ALL = AllEntries,
        ALL_PERSONS = AllEntries,
        Personaladministration = AllEntries,
        FullAccess = AllEntries,
        TimeMgmt = AllEntries,
        RecordingAdmin = AllEntries,
        Exit = AllEntries,
        // The illness pages. Their settings and the eAU manager are confirmed under
        // the sick notes' right (as the menu gates them); the scope of the persons a sick note
        // may concern: the teams the user leads (the right to read), all departments.
        Configure = Confirmation,
        SelectAllTeams = READ,
        SelectAllDepartments = AllEntries,
    }
}
