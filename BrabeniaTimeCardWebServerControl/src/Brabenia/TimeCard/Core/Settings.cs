namespace Brabenia.TimeCard.Core
{
    /// <summary>
    /// The settings of an installation (appSettings of the configuration file, by name).
    /// </summary>
    public enum Settings
    {
        TcBOBVersion,
        TcServerAddress,
        TcDatabase,
        TcUserName,
        TcInitialDb,
        EAUDbName,
        LohnInterfaceUsageId,
        UseAlternativeDesign,
        LogDir,
        LogLevel,
        DBBACKUPPATH,
        InstallationPath,
        paths_app_working_directory,
        REGISTRY_SOURCE_DIR,
        SqlServer,
        DataBaseName,
        DataBaseInstance,
        BookingDoc,
        // The folder of the Terminal 3 firmware (kept in the database).
        Terminal3_Update_Path,
    }
}
