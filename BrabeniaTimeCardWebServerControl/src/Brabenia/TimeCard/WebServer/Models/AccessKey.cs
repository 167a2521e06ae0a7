namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// Keys (tblACCESS_KEY): the kind of a card (eType) and the states a key can be in (State; 0
    /// is a key in use).
    /// </summary>
    public static class AccessKey
    {
        public const int cARD = (int)KeyType.access;

        public enum eSTATE
        {
            LOCKED = 1,
            LOST = 2,
        }
    }
}
