/*
 * Describes one file attached to a person for a list, with plain properties and no logic.
 */
using System;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A file attached to a person.
    /// </summary>
    public class FileAttachmentView
    {
        public int Id { get; set; }
        public string Filename { get; set; }
        public string Filedescription { get; set; }
        /// <summary>
        /// Filetype holds the number and FiletypeString its text form, and nothing here keeps the
        /// two in step.
        /// </summary>
        public int Filetype { get; set; }
        public string FiletypeString { get; set; }
        public int FileSize { get; set; }
        public string UploadingUser { get; set; }
        public DateTime CreateDate { get; set; }
    }
}
