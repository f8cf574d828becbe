namespace Google.Play.Games.HardwareAssessor
{
    /// <summary>
    /// A firmware setting that makes turning on Hyper-V risky.
    /// </summary>
    public enum HyperVBiosRisk
    {
        SecureBootEnabled,
        VfpmInvalidAllowlist
    }
}
