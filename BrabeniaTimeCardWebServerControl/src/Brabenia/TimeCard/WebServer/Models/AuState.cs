namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The states of the certificate of an illness (ltblILLNESS_STATE.eState) and of a sick day
    /// (tblABSENCE_BOOKING.eAUState): asked of the insurer (a request with a description asks to
    /// cancel), received from the insurer, none there, the reply an error, recorded by hand (a paper
    /// certificate), overdue, information and statements, hospital and rehabilitation stays, checked,
    /// another certificate, and a forwarding procedure.
    /// </summary>
    public enum AuState
    {
        Requested = 1,
        Received = 2,
        NotAvailable = 3,
        Rejected = 4,
        Acknowledgment = 5,
        Overdue = 6,
        Information = 7,
        Statement = 8,
        HospitalPeriod = 9,
        RehaPeriod = 10,
        PartiallyHospitaled = 11,
        Checked = 12,
        NoLocalPartner = 13,
        ForwardingProcedure = 14,
    }
}
