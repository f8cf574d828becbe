/*
 * Carries the machine facts that SystemCompatibilityAssessor.Assess checks, each set only at
 * construction.
 */
using System.Collections.Generic;

namespace Google.Play.Games.Service.HardwareInfo.API
{
    /// <summary>
    /// What the compatibility assessment knows of the machine.
    /// </summary>
    public class SystemSpec
    {
        public string SystemManufacturer { get; init; }
        public string SystemModel { get; init; }
        /// <summary>
        /// Board maker, model and BIOS version are passed to the canEnableVirtualization callback
        /// only when virtualization is off.
        /// </summary>
        public string MotherboardManufacturer { get; init; }
        public string MotherboardModel { get; init; }
        public string BiosVersion { get; init; }
        public int WindowsBuild { get; init; }
        public string ProcessorName { get; init; }
        public int PhysicalCores { get; init; }
        public int LogicalProcessors { get; init; }
        /// <summary>
        /// In MB: below 8192 fails the RAM check, and below 4096 fails it with the harsher reason.
        /// </summary>
        public long RamMb { get; init; }
        public bool UserAppDataFolderDriveIsSsd { get; init; }
        public long UserAppDataFolderDriveFreeSpaceMb { get; init; }
        public bool VirtualizationEnabled { get; init; }
        public bool HyperVEnabled { get; init; }
        /// <summary>
        /// Empty rather than null by default; with no adapters the feature-level check finds none
        /// and fails BaseReqGpu.
        /// </summary>
        public IReadOnlyList<GpuAdapter> GpuAdapters { get; init; } = new List<GpuAdapter>();
    }
}
