/*
 * Copies one display line's number and its left and right texts from a stored row, or stays empty
 * for a form to fill.
 */
using Brabenia.TimeCard.EntityFramework;

namespace Brabenia.TimeCard.WebServer.Models
{
    /// <summary>
    /// A line of text a device shows.
    /// </summary>
    public class DisplayLine
    {
        public DisplayLine()
        {
        }

        /// <summary>
        /// A null row throws.
        /// </summary>
        public DisplayLine(tblDEVICE_DISPLAYLINE line)
        {
            LineNo = line.LineNo;
            TextLeft = line.TextLeft;
            TextRight = line.TextRight;
        }

        public int LineNo { get; set; }
        public string TextLeft { get; set; }
        public string TextRight { get; set; }
    }
}
