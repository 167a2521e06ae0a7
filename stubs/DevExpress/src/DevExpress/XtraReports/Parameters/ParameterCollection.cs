// Stand-in for DevExpress.XtraReports.Parameters.ParameterCollection (DevExpress XtraReports): the
// report's parameters by name.
using System;
using System.Collections.Generic;

namespace DevExpress.XtraReports.Parameters
{
    public class ParameterCollection
    {
        private readonly Dictionary<string, Parameter> parameters = new Dictionary<string, Parameter>(StringComparer.Ordinal);

        /// <summary>
        /// The stand-in does not read parameters from a layout, so a name asked for is added
        /// when missing and then keeps its value.
        /// </summary>
        public Parameter this[string name]
        {
            get
            {
                Parameter parameter;
                if (!parameters.TryGetValue(name, out parameter))
                {
                    parameter = new Parameter { Name = name };
                    parameters.Add(name, parameter);
                }
                return parameter;
            }
        }
    }
}
