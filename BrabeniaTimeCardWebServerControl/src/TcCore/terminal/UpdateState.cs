namespace TcCore.terminal
{
    /// <summary>
    /// How far a Terminal 3 update is (tblSCHEDULEDUPDATES.eState): queued, the firmware being
    /// sent, being installed, done or failed (the device restarts after either).
    /// </summary>
    public enum UpdateState
    {
        inqueue = 0,
        transfer = 1,
        install = 2,
        success = 3,
        error = 4,
    }
}
