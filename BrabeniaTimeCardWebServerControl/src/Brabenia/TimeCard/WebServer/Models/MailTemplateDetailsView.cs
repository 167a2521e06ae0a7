/*
 * Holds every text of one mail template as a flat set of strings. There is one string for each
 * MailType kind (subject, plain text, HTML), each of the four MailGender salutations and each of
 * German and English: 3 × 4 × 2 = 24. Each name reads kind, salutation, language.
 */
namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// The texts of a mail template: subject, plain and HTML text for each salutation in German and English.
    /// </summary>
    public class MailTemplateDetailsView
    {
        /// <summary>
        /// The template's number, the key it shares by name with MailTemplateView.MailTemplate.
        /// </summary>
        public int MailTemplate { get; set; }
        /// <summary>
        /// Neutral also covers MailGender.Undefined, and Divers also covers MailGender.Diverse, so
        /// these strings serve both enum names.
        /// </summary>
        public string SubjectNeutralDE { get; set; }
        public string SubjectNeutralEN { get; set; }
        public string SubjectFemaleDE { get; set; }
        public string SubjectFemaleEN { get; set; }
        public string SubjectMaleDE { get; set; }
        public string SubjectMaleEN { get; set; }
        public string SubjectDiversDE { get; set; }
        public string SubjectDiversEN { get; set; }
        public string BodyTextNeutralDE { get; set; }
        public string BodyTextNeutralEN { get; set; }
        public string BodyTextFemaleDE { get; set; }
        public string BodyTextFemaleEN { get; set; }
        public string BodyTextMaleDE { get; set; }
        public string BodyTextMaleEN { get; set; }
        public string BodyTextDiversDE { get; set; }
        public string BodyTextDiversEN { get; set; }
        public string BodyHtmlNeutralDE { get; set; }
        public string BodyHtmlNeutralEN { get; set; }
        public string BodyHtmlFemaleDE { get; set; }
        public string BodyHtmlFemaleEN { get; set; }
        public string BodyHtmlMaleDE { get; set; }
        public string BodyHtmlMaleEN { get; set; }
        public string BodyHtmlDiversDE { get; set; }
        public string BodyHtmlDiversEN { get; set; }
    }
}
