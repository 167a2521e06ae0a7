// Stand-in for DevExpress.Web.Mvc.DevExpressEditorsBinder (DevExpress ASP.NET MVC): binds the files
// posted under an action parameter's name to UploadedFile objects; everything else binds as usual.
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using DevExpress.Web.Mvc.BinderSettings;

namespace DevExpress.Web.Mvc
{
    public class DevExpressEditorsBinder : DefaultModelBinder
    {
        public UploadControlBinderSettings UploadControlBinderSettings { get; } = new UploadControlBinderSettings();

        public override object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext)
        {
            var type = bindingContext.ModelType;
            bool many = type != typeof(object) && type.IsAssignableFrom(typeof(UploadedFile[]));
            if (!many && type != typeof(UploadedFile))
                return base.BindModel(controllerContext, bindingContext);

            long maxSize = UploadControlBinderSettings.ValidationSettings.MaxFileSize;
            var files = new List<UploadedFile>();
            // A file input left empty posts a part without a name.
            foreach (var posted in controllerContext.HttpContext.Request.Files.GetMultiple(bindingContext.ModelName).Where(f => !string.IsNullOrEmpty(f.FileName)))
            {
                var file = new UploadedFile(posted, maxSize == 0 || posted.ContentLength <= maxSize);
                UploadControlBinderSettings.FileUploadCompleteHandler?.Invoke(this, new FileUploadCompleteEventArgs(file));
                files.Add(file);
            }
            return many ? (object)files.ToArray() : files.FirstOrDefault();
        }
    }
}
