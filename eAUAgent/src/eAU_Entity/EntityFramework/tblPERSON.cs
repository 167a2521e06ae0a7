using System;

namespace eAU_Entity.EntityFramework
{
    /// <summary>
    /// An employee as the insurers know him: personal number, name, insurance number and the
    /// company number (Betriebsnummer) of his health insurer.
    /// </summary>
    public partial class tblPERSON
    {
        public int Id { get; set; }
        public string PersonalNoAlpha { get; set; }
        public string Firstname { get; set; }
        public string Surname { get; set; }
        public DateTime? Birthday { get; set; }
        public string InsuranceNo { get; set; }
        public string HealthInsuranceBN { get; set; }
    }
}
