namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// Where an absence booking was made (tblBOOKING.eSubSystem, see SubSystem).
    /// </summary>
    public enum subSystemsTR
    {
        Web = 3,
        App = 6,
    }
}
