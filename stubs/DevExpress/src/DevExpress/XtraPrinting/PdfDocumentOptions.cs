// Stand-in for DevExpress.XtraPrinting.PdfDocumentOptions (DevExpress XtraPrinting): a PDF's
// document information.
namespace DevExpress.XtraPrinting
{
    public class PdfDocumentOptions
    {
        public string Application { get; set; }

        public string Author { get; set; }

        public string Keywords { get; set; }

        public string Producer { get; set; }

        public string Subject { get; set; }

        public string Title { get; set; }
    }
}
