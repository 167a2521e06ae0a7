// Stand-in for DevExpress.Web.FileUploadCompleteEventArgs (DevExpress ASP.NET): the file that an
// upload completed.
using System;

namespace DevExpress.Web
{
    public class FileUploadCompleteEventArgs : EventArgs
    {
        public FileUploadCompleteEventArgs(UploadedFile uploadedFile)
        {
            UploadedFile = uploadedFile;
        }

        public UploadedFile UploadedFile { get; }
    }
}
