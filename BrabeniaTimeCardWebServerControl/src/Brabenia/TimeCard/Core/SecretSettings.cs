namespace Brabenia.TimeCard.Core
{
    /// <summary>
    /// The settings of an installation that hold secrets.
    /// </summary>
    public enum SecretSettings
    {
        Password,
        AgentPassword,
        ReportPassword,
    }
}
