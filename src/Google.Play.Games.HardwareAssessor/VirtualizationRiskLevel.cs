namespace Google.Play.Games.HardwareAssessor
{
    /// <summary>
    /// Low: hardware virtualization is on. High: it is off.
    /// </summary>
    public enum VirtualizationRiskLevel
    {
        /// <summary>
        /// Listed first, so the default value of this type is Low.
        /// </summary>
        Low,
        High
    }
}
