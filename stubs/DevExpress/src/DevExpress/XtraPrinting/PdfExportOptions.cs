// Stand-in for DevExpress.XtraPrinting.PdfExportOptions (DevExpress XtraPrinting): the settings a
// PDF export is asked for.
namespace DevExpress.XtraPrinting
{
    public class PdfExportOptions
    {
        public PdfDocumentOptions DocumentOptions { get; } = new PdfDocumentOptions();

        public PdfACompatibility PdfACompatibility { get; set; }
    }
}
