// Stand-in for DevExpress.XtraReports.Parameters.Parameter (DevExpress XtraReports): a report
// parameter that keeps the value it is given.
using System;

namespace DevExpress.XtraReports.Parameters
{
    public class Parameter
    {
        public string Name { get; set; }

        public Type Type { get; set; } = typeof(string);

        public bool MultiValue { get; set; }

        public object Value { get; set; }
    }
}
