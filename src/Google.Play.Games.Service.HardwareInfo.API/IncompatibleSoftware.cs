namespace Google.Play.Games.Service.HardwareInfo.API
{
    /// <summary>
    /// Installed software known to conflict with GHAXM; a version is null where it is absent.
    /// </summary>
    public class IncompatibleSoftware
    {
        public string AvastVersion { get; init; }
        public string AvgVersion { get; init; }
        public bool HasAvastVersion => AvastVersion != null;
        public bool HasAvgVersion => AvgVersion != null;
    }
}
