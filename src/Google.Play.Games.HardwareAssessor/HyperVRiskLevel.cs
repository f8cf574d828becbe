namespace Google.Play.Games.HardwareAssessor
{
    /// <summary>
    /// How risky turning on Hyper-V is for this firmware.
    /// </summary>
    public enum HyperVRiskLevel
    {
        Low,
        Medium,
        HighRisk
    }
}
