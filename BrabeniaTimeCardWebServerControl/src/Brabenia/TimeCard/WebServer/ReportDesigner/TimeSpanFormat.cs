/*
 * Registers a report expression function that turns a signed count of seconds into an
 * hours:minutes or hours:minutes:seconds string. The report designer uses the name, category,
 * description and operand-count members to offer and check the function, then calls Evaluate,
 * which reads the operands and passes the formatting to GetTimeSpanString.
 */
using DevExpress.XtraReports.Expressions;
using System;
using System.Web;
using System.Web.UI;

namespace Brabenia.TimeCard.WebServer.ReportDesigner
{
    public class TimeSpanFormat : ReportCustomFunctionOperatorBase
    {
        public TimeSpanFormat()
        {
        }

        public override string FunctionCategory
        {
            get { return "DateTime"; }
        }

        public override string Description
        {
            get { return "GetTimeSpan(int seconds, bool showSeconds)\r\nConverts seconds to a string in format hh:mm:ss"; }
        }

        public override string Name
        {
            get { return "GetTimeSpan"; }
        }

        public override bool IsValidOperandCount(int count)
        {
            return count <= 2 && count >= 1;
        }

        public override bool IsValidOperandType(int operandIndex, int operandCount, Type type)
        {
            // Any operand type passes this check, so conversion errors only show up in Evaluate,
            // when Convert.ToInt32 runs on the first operand.
            return true;
        }

        public override int MaxOperandCount
        {
            get { return 2; }
        }

        public override int MinOperandCount
        {
            get { return 1; }
        }

        public override object Evaluate(params object[] operands)
        {
            int seconds = Convert.ToInt32(operands[0]);
            bool showSeconds = true;
            try
            {
                // With a single operand, reading operands[1] throws and the empty catch keeps
                // showSeconds true; a second operand that cannot be converted also falls back to
                // true.
                if (operands[1] != null)
                {
                    showSeconds = Convert.ToBoolean(operands[1]);
                }
            }
            catch (Exception ex) { }
            
            return GetTimeSpanString(seconds, showSeconds);
        }

        private string GetTimeSpanString(int seconds, Boolean showSeconds = true)
        {
            float sign = 1;

            //Negative seconds handlen
            if (seconds < 0)
            {
                seconds = -seconds;
                sign = -1;
            }

            // Hours are not wrapped at 24, so 90000 seconds gives 25:00:00. Example: 3725 seconds
            // gives hourPart 1, minutePart 2 and seconds 5, formatted as 1:02:05.
            int minutePart = (seconds / 60) % 60;
            int hourPart = (seconds / 60) / 60;
            seconds = seconds % 60;

            if (showSeconds)
            {
                // The parts were computed from the absolute value, so the sign is written as a
                // literal prefix: -90 becomes -0:01:30, or -0:01 without seconds.
                if (sign == -1)
                {
                    return String.Format("-{0}:{1:00}:{2:00}", hourPart, minutePart, seconds);
                }

                return String.Format("{0}:{1:00}:{2:00}", hourPart, minutePart, seconds);
            }
            else
            {
                if (sign == -1)
                {
                    return String.Format("-{0}:{1:00}", hourPart, minutePart);
                }

                return String.Format("{0}:{1:00}", hourPart, minutePart);
            }
        }

        public override Type ResultType(params Type[] operands)
        {
            return typeof(string);
        }
    }
}
