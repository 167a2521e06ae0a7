using System;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The door-opener PIN of a PIN key (tblACCESS_KEY of eType 3): the AES key derived from the
    /// PIN (Key, 32 hexadecimal digits) and the same encrypted for the person's client, the
    /// challenge last handed out and when, and the wrong answers since the last right one.
    /// </summary>
    public partial class ltblACCESS_PIN
    {
        public int Id { get; set; }
        public int refAccessKey { get; set; }
        public string Key { get; set; }
        public string KeyEncrypted { get; set; }
        public DateTime Created { get; set; }
        public string Challenge { get; set; }
        public DateTime? ChallengeTime { get; set; }
        public int FailedPins { get; set; }

        public virtual tblACCESS_KEY tblACCESS_KEY { get; set; }
    }
}
