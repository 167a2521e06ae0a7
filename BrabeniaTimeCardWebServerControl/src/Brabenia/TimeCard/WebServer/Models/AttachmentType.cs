namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The kind of document a file attachment is (tblFILEATTACHMENT.eDocumentType).
    /// </summary>
    public enum AttachmentType
    {
        Other = 0,
        Application = 1,
        Certificate = 2,
        Sickcertificate = 3,
        Contract = 4,
        DriverLicense = 5,
        EmployeeInfo = 6,
        GeneralCertificate = 7,
        Insurance = 8,
        Protocol = 9,
        Qualification = 10,
        SalaryInfo = 11,
        WorkCertificate = 12,
    }
}
