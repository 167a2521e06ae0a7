namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The mail templates (tblMAIL_TEMPLATE.eMailTemplate). HeaderLine and FooterLine frame every mail; Logo
    /// keeps the image format (plain text) and the Base64 image (HTML).
    /// </summary>
    public enum MailTemplate
    {
        NewAbsenceRequest = 1,
        NewModificationRequest = 2,
        NewCancellationRequest = 3,
        DenialAbsenceRequest = 4,
        DenialModificationRequest = 5,
        DenialCancellationRequest = 6,
        ApprovalAbsenceRequest = 7,
        ApprovalModificationRequest = 8,
        ApprovalCancellationRequest = 9,
        InconsistentBooking = 10,
        NewAbsenceRequest_NextApprover = 11,
        NewCorrectionRequest = 12,
        ApprovalCorrectionRequest = 13,
        DenialCorrectionRequest = 14,
        NewCorrectionRequest_NextApprover = 15,
        Notification = 16,
        CancellationAbsenceRequest = 17,
        CancellationModificationRequest = 18,
        CancellationCancellationRequest = 19,
        ModificationAbsenceRequest = 20,
        ModificationModificationRequest = 21,
        ModificationCancellationRequest = 22,
        NewSickNote = 23,
        ModifySickNote = 24,
        CancelSickNote = 25,
        SsnCheckInsuranceNotPossible = 26,
        SsnCheckInsuranceRequestedTransmission = 27,
        SsnCheckInsuranceNoValidTransmission = 28,
        SsnCheckInsuranceValidTransmission = 29,
        SsnCheckManualCertificate = 30,
        SsnCheckCertificateOverdue = 31,
        SsnCheckCertificateHospitalPreliminary = 32,
        SsnCheckCertificateHospitalActually = 33,
        SsnCheckCertificateRehaPreventionStayChange = 34,
        SsnCheckCertificatePartiallyInpatientStayChange = 35,
        SsnCheckCertificateRevisionByHealthInsurance = 36,
        SsnCheckCertificateOtherCertificate = 37,
        SsnCheckCertificateForwardedToOtherInsurance = 38,
        Reminder = 39,
        HeaderLine = 40,
        FooterLine = 41,
        Logo = 42,
        MonthlyOverview = 43,
    }
}
