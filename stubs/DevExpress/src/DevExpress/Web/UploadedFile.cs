// Stand-in for DevExpress.Web.UploadedFile (DevExpress ASP.NET): a file posted through an upload
// form, as DevExpressEditorsBinder hands it to an action.
using System.Web;

namespace DevExpress.Web
{
    public class UploadedFile
    {
        private readonly HttpPostedFileBase postedFile;

        internal UploadedFile(HttpPostedFileBase postedFile, bool isValid)
        {
            this.postedFile = postedFile;
            IsValid = isValid;
        }

        /// <summary>
        /// The file's name on the client.
        /// </summary>
        public string FileName
        {
            get { return postedFile.FileName; }
        }

        /// <summary>
        /// Where SaveAs stored the file; null until then.
        /// </summary>
        public string FileNameInStorage { get; private set; }

        /// <summary>
        /// False when the file breaks the binder's validation settings.
        /// </summary>
        public bool IsValid { get; }

        public void SaveAs(string fileName)
        {
            postedFile.SaveAs(fileName);
            FileNameInStorage = fileName;
        }
    }
}
