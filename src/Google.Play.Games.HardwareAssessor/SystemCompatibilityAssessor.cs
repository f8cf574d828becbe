using System;
using System.Collections.Generic;
using System.Linq;
using Google.Play.Games.Service.HardwareInfo.API;

namespace Google.Play.Games.HardwareAssessor
{
    /// <summary>
    /// Measures the machine against the published minimums: Windows 10 v2004 (build 19041) or
    /// later, a solid-state drive with 10 GB free, a GPU of the Intel UHD Graphics 630 class,
    /// 4 physical CPU cores, 8 GB of RAM and hardware virtualization turned on.
    /// </summary>
    public static class SystemCompatibilityAssessor
    {
        private const int MinWindowsBuild = 19041;
        private const long MinFreeSpaceMb = 10 * 1024;
        private const int MinPhysicalCores = 4;
        private const long MinRamMb = 8 * 1024;
        private const long MinAmdUmaBufferMb = 1024;
        private static readonly Version MinFeatureLevel = new Version(12, 1);
        private static readonly Version MinDriverModel = new Version(2, 7);

        public static List<MinimumRequirementFailReason> AssessLaunchBlockers(
            IReadOnlyCollection<GpuAdapter> gpuAdapters)
        {
            var blockers = new List<MinimumRequirementFailReason>();

            // A GPU driver older than WDDM 2.7, the driver model of Windows 10 v2004, is out of date.
            if (gpuAdapters.Any(adapter => adapter.DriverModel < MinDriverModel))
            {
                blockers.Add(MinimumRequirementFailReason.FailedDriverCheck);
            }

            // Games need a display: no adapter with one connected blocks the launch.
            if (!gpuAdapters.Any(adapter => adapter.DisplayConnected))
            {
                blockers.Add(MinimumRequirementFailReason.FailedDisplayCheck);
            }

            return blockers;
        }

        public static SystemCompatibilityAssessment Assess(
            Func<string, bool> isCpuOnUmaAllowList,
            Func<string, string, string, bool> canEnableVirtualization,
            HardwareTierAssessment tierAssessment,
            SystemSpec systemSpec,
            IHardwareCompatibilityLib hardwareCompatibilityLib)
        {
            var failReasons = new HashSet<MinimumRequirementFailReason>();
            void FailIf(bool condition, MinimumRequirementFailReason reason)
            {
                if (condition)
                {
                    failReasons.Add(reason);
                }
            }

            // Windows 10 v2004 (build 19041) or later.
            FailIf(systemSpec.WindowsBuild < MinWindowsBuild, MinimumRequirementFailReason.BaseReqOsVersion);

            // Both hypervisors need virtualization extensions with second-level address translation.
            FailIf(!hardwareCompatibilityLib.IsCpuSupported(), MinimumRequirementFailReason.BaseReqCpu);

            // 4 physical cores. With fewer, 4 logical processors still run a game (BaseReqCpuCores);
            // fewer than 4 logical processors can't (BaseReqCoreCount).
            if (systemSpec.PhysicalCores < MinPhysicalCores)
            {
                failReasons.Add(systemSpec.LogicalProcessors < MinPhysicalCores
                    ? MinimumRequirementFailReason.BaseReqCoreCount
                    : MinimumRequirementFailReason.BaseReqCpuCores);
            }

            // 8 GB of RAM (BaseReqRamSize); below half of it, 4 GB, no game runs beside Windows (BaseReqRam).
            if (systemSpec.RamMb < MinRamMb)
            {
                failReasons.Add(systemSpec.RamMb < MinRamMb / 2
                    ? MinimumRequirementFailReason.BaseReqRam
                    : MinimumRequirementFailReason.BaseReqRamSize);
            }

            // A solid-state drive with 10 GB free where the user's app data is kept.
            FailIf(!systemSpec.UserAppDataFolderDriveIsSsd, MinimumRequirementFailReason.BaseReqStorageType);
            FailIf(systemSpec.UserAppDataFolderDriveFreeSpaceMb < MinFreeSpaceMb,
                MinimumRequirementFailReason.BaseReqStorageSize);

            // A GPU of the Intel UHD Graphics 630 class: Direct3D feature level 12_1, as that GPU has.
            FailIf(!systemSpec.GpuAdapters.Any(adapter => adapter.FeatureLevel >= MinFeatureLevel),
                MinimumRequirementFailReason.BaseReqGpu);

            // An AMD integrated GPU needs a UMA frame buffer of 1 GB, unless its CPU is on the allow list.
            FailIf(systemSpec.GpuAdapters.Any(IsAmdIntegratedWithSmallUmaBuffer) &&
                !isCpuOnUmaAllowList(systemSpec.ProcessorName ?? ""),
                MinimumRequirementFailReason.RiskAmdInsufficientVideoMemory);

            // Device Guard keeps the processor's virtualization to itself when it runs, and may
            // when the hardware supports it only in part.
            FailIf(hardwareCompatibilityLib.IsDeviceGuardRunning(),
                MinimumRequirementFailReason.RiskVirtualizationDeviceGuardFeatureOn);
            FailIf(hardwareCompatibilityLib.IsDeviceGuardPartiallySupported(),
                MinimumRequirementFailReason.RiskVirtualizationDeviceGuardPartialSupport);

            // Virtualization on is Low; off is High, and a failed requirement unless the service
            // can turn it on in this board's BIOS.
            var virtualizationState = VirtualizationRiskLevel.Low;
            if (!systemSpec.VirtualizationEnabled)
            {
                virtualizationState = VirtualizationRiskLevel.High;
                FailIf(!canEnableVirtualization(systemSpec.MotherboardManufacturer,
                        systemSpec.MotherboardModel, systemSpec.BiosVersion),
                    MinimumRequirementFailReason.BaseReqVirtualizationDisabled);
            }

            // Each firmware risk raises the risk of turning on Hyper-V by one level.
            IReadOnlyCollection<HyperVBiosRisk> biosRisks = hardwareCompatibilityLib.GetHyperVBiosRisks();
            return new SystemCompatibilityAssessment
            {
                MinReqFailReasons = failReasons,
                MachineTier = tierAssessment,
                SystemSpec = systemSpec,
                VirtualizationAssessment = new VirtualizationAssessment
                {
                    VirtualizationState = virtualizationState,
                    HyperVEnablingRiskLevel = biosRisks.Count switch
                    {
                        0 => HyperVRiskLevel.Low,
                        1 => HyperVRiskLevel.Medium,
                        _ => HyperVRiskLevel.HighRisk
                    },
                    HyperVBiosRisks = biosRisks
                }
            };
        }

        private static bool IsAmdIntegratedWithSmallUmaBuffer(GpuAdapter adapter)
        {
            bool isAmd = adapter.Name != null && (adapter.Name.Contains("AMD") || adapter.Name.Contains("Radeon"));
            return isAmd && adapter.IsIntegrated && adapter.VideoMemoryMb < MinAmdUmaBufferMb;
        }
    }
}
