namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// Codes of ErrorResultView of the import of persons from other software.
    /// </summary>
    public enum ErrorEnum
    {
        savePersonDatDublicate = 1,
        accessKeyError = 2,
        noFreeLicences = 3,
        erroCheckingfLicences = 4,
        selectedUserExists = 5,
        userCreationError = 6,
    }
}
