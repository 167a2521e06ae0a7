// Stand-in for DevExpress.Web.Mvc.BinderSettings.UploadControlBinderSettings (DevExpress ASP.NET
// MVC): how DevExpressEditorsBinder checks and hands on uploaded files.
using System;

namespace DevExpress.Web.Mvc.BinderSettings
{
    public class UploadControlBinderSettings
    {
        public UploadControlValidationSettings ValidationSettings { get; } = new UploadControlValidationSettings();

        /// <summary>
        /// Called once for each uploaded file.
        /// </summary>
        public EventHandler<FileUploadCompleteEventArgs> FileUploadCompleteHandler { get; set; }
    }
}
