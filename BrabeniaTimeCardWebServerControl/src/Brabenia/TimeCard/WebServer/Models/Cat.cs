namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The group a favourite belongs to. The homepage shows the groups 10 (general), 20 (time
    /// recording, with 21 folded into it), 30 (access control) and 40 (reports); the menu shows
    /// every group.
    /// </summary>
    public enum Cat
    {
        STAFF = 10,
        MANAGEKOMFORT = 20,
        ILLNESS = 20,
        STAFFOUTPUT = 21,
        ACCONTROL = 30,
        REPORT = 40,
        HELP = 50,
        LOHN = 60,
    }
}
