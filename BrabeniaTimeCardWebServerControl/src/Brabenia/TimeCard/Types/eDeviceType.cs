namespace Brabenia.TimeCard.Types
{
    /// <summary>
    /// The device types (tblDEVICE.eType) by how the door opener drives their door: a Terminal 3
    /// opens its door itself (EMBEDDED_3_2), a Multiterminal and an Accessbox switch their first
    /// relay (EMBEDDED_3_7, MULTIRELAY), an IO unit switches an output of the device it hangs on
    /// (tblSUBDEVICE).
    /// </summary>
    public enum eDeviceType
    {
        EMBEDDED_3_2 = 1,
        EMBEDDED_3_7 = 2,
        MULTIRELAY = 3,
        IO_UNIT = 7,
    }
}
