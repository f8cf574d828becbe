namespace Google.Draroro.HardwareInfo
{
    /// <summary>
    /// The OEM database (oem_db.dll) of boards whose firmware virtualization setting can be changed.
    /// </summary>
    public interface IOemDb
    {
        /// <summary>
        /// Whether the board supports turning on virtualization automatically at the given stage.
        /// </summary>
        bool IsAutomaticVirtualizationSupported(int stage);
    }
}
