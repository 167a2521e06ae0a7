// Stand-in for DevExpress.XtraReports.Parameters.ParameterCollection (DevExpress XtraReports): the
// report's parameters by name.
using System;
using System.Collections;
using System.Collections.Generic;

namespace DevExpress.XtraReports.Parameters
{
    public class ParameterCollection : IEnumerable<Parameter>
    {
        private readonly Dictionary<string, Parameter> parameters = new Dictionary<string, Parameter>(StringComparer.Ordinal);

        /// <summary>
        /// The parameters of a loaded layout are there; a name asked for is added when missing
        /// and then keeps its value.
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

        public void Add(Parameter parameter)
        {
            parameters[parameter.Name] = parameter;
        }

        public IEnumerator<Parameter> GetEnumerator()
        {
            return parameters.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
