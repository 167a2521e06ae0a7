namespace eAU_Entity.EntityFramework
{
    /// <summary>
    /// A health insurer from the insurers' master data: company number (Betriebsnummer) and name.
    /// </summary>
    public partial class tblHEALTHINSURANCE
    {
        public int Id { get; set; }
        public string BN { get; set; }
        public string Name { get; set; }
    }
}
