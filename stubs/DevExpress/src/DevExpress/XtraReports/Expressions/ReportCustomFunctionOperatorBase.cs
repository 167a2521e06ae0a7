// Stand-in for DevExpress.XtraReports.Expressions.ReportCustomFunctionOperatorBase (DevExpress
// XtraReports): the base of a function that report expressions can call.
using System;

namespace DevExpress.XtraReports.Expressions
{
    public abstract class ReportCustomFunctionOperatorBase
    {
        public abstract string FunctionCategory { get; }

        public abstract string Description { get; }

        public abstract string Name { get; }

        public abstract int MaxOperandCount { get; }

        public abstract int MinOperandCount { get; }

        public abstract bool IsValidOperandCount(int count);

        public abstract bool IsValidOperandType(int operandIndex, int operandCount, Type type);

        public abstract object Evaluate(params object[] operands);

        public abstract Type ResultType(params Type[] operands);
    }
}
