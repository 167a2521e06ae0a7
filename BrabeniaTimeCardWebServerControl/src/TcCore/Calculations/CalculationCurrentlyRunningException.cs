using System;

namespace TcCore.Calculations
{
    /// <summary>
    /// A recalculation of all balances was asked for while one is running.
    /// </summary>
    public class CalculationCurrentlyRunningException : Exception
    {
        public CalculationCurrentlyRunningException()
            : base("Eine andere Berechnung läuft bereits.")
        {
        }
    }
}
