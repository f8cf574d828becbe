namespace Google.Draroro.Service.RuntimeSettings
{
    /// <summary>
    /// Settings kept across restarts.
    /// </summary>
    public interface IRuntimeSettingsModule
    {
        /// <summary>
        /// Whether the user chose to run on a system that fails the requirements.
        /// </summary>
        bool SystemIncompatibilityBypassed { get; }

        bool WhpxHasBeenActivated { get; set; }
    }
}
