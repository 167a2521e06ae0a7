using System.Collections.Generic;

namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// The address of a registered company: the customer's own, or that of the partner
    /// (tblPARTNER) who looks after the installation.
    /// </summary>
    public partial class tblREGISTRATIONDATA
    {
        public int Id { get; set; }
        public string CompanyName { get; set; }
        public string Firstname { get; set; }
        public string Surname { get; set; }
        public string Street { get; set; }
        public string PostCode { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public string Email { get; set; }
        public bool Informing { get; set; }

        public virtual ICollection<tblPARTNER> tblPARTNER { get; set; } = new HashSet<tblPARTNER>();
    }
}
