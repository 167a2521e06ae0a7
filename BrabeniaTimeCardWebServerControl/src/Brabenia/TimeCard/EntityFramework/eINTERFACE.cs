namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// How the access control reaches a device, by the number of the device type that is reached
    /// that way (tblDEVICE.eType): a Terminal 3 serves its own door, a Multiterminal and an
    /// Accessbox are driven over the network, and the locks of a communication hub report
    /// events (each has its sub device at the hub).
    /// </summary>
    public enum eINTERFACE
    {
        eVirtual = 0,
        eSerial = 1,
        eTCP = 2,
        eTCPMASTER = 3,
        eEventManaged = 6,
    }
}
