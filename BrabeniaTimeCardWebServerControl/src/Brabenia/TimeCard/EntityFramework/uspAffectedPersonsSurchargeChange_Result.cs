namespace Brabenia.TimeCard.EntityFramework
{
    /// <summary>
    /// A person whose calculation a change of a surcharge affects (uspAffectedPersonsSurchargeChange).
    /// </summary>
    public class uspAffectedPersonsSurchargeChange_Result : uspAffectedPersonsChange_Result
    {
    }
}
