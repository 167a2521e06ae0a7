// Stand-in for DevExpress.XtraReports.UI.XtraReport (DevExpress XtraReports): keeps the layout it
// is given and hands it back. It renders nothing: creating or exporting a document throws.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.Parameters;

namespace DevExpress.XtraReports.UI
{
    public class XtraReport : IDisposable, IServiceProvider
    {
        private XDocument layout;
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        /// <summary>
        /// Read from the Name attribute of a loaded layout's root, and written back into it.
        /// </summary>
        public string Name { get; set; }

        public string DisplayName { get; set; }

        public object DataSource { get; set; }

        public ParameterCollection Parameters { get; } = new ParameterCollection();

        /// <summary>
        /// Stays empty: no document is ever created.
        /// </summary>
        public List<Page> Pages { get; } = new List<Page>();

        public void LoadLayoutFromXml(Stream stream)
        {
            LoadLayoutFromXml(stream, true);
        }

        /// <summary>
        /// Keeps the layout and reads the report's name and its parameters (the elements with a
        /// Name below the root's Parameters: their ValueInfo and MultiValue); a stream that holds
        /// no XML throws, or with throwOnError false leaves the report as it was.
        /// </summary>
        public void LoadLayoutFromXml(Stream stream, bool throwOnError)
        {
            try
            {
                layout = XDocument.Load(stream);
                Name = (string)layout.Root.Attribute("Name") ?? Name;
                foreach (var item in layout.Root.Elements("Parameters").Elements().Where(e => e.Attribute("Name") != null))
                    Parameters.Add(new Parameter { Name = (string)item.Attribute("Name"), Value = (string)item.Attribute("ValueInfo"), MultiValue = (string)item.Attribute("MultiValue") == "true" });
            }
            catch (Exception) when (!throwOnError)
            {
            }
        }

        /// <summary>
        /// Writes the kept layout with the current Name, or a layout that holds only the Name.
        /// </summary>
        public void SaveLayoutToXml(Stream stream)
        {
            var document = layout == null ? new XDocument(new XElement("XtraReport")) : new XDocument(layout);
            if (Name != null)
                document.Root.SetAttributeValue("Name", Name);
            document.Save(stream);
        }

        public void AddService(Type serviceType, object serviceInstance)
        {
            services[serviceType] = serviceInstance;
        }

        public object GetService(Type serviceType)
        {
            object service;
            return services.TryGetValue(serviceType, out service) ? service : null;
        }

        public void CreateDocument()
        {
            throw NoRenderer();
        }

        public void ExportToPdf(Stream stream)
        {
            throw NoRenderer();
        }

        public void ExportToPdf(Stream stream, PdfExportOptions options)
        {
            throw NoRenderer();
        }

        public void ExportToCsv(Stream stream)
        {
            throw NoRenderer();
        }

        public void ExportToXlsx(Stream stream)
        {
            throw NoRenderer();
        }

        public void ExportToXls(Stream stream)
        {
            throw NoRenderer();
        }

        public void ExportToHtml(Stream stream)
        {
            throw NoRenderer();
        }

        public void ExportToDocx(Stream stream)
        {
            throw NoRenderer();
        }

        public void ExportToText(Stream stream)
        {
            throw NoRenderer();
        }

        public void Dispose()
        {
        }

        private static NotSupportedException NoRenderer()
        {
            return new NotSupportedException("Reports cannot be rendered here: the DevExpress report renderer is not available.");
        }
    }
}
