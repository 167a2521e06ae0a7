/*
 * Wraps a single version string so it can be returned as an object.
 */
namespace Brabenia.TimeCard.WebServer.Models
{
    public class VersionView
    {
        public string Version { get; set; }
    }
}
