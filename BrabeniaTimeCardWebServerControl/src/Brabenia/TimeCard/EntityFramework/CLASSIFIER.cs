namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// Person ids up to DEVICE belong to the program itself, not to people.
    /// </summary>
    public enum CLASSIFIER
    {
        SYSTEM = 0,
        DEVICE = 1,
    }
}
