/*
 * Reasons a machine falls short of the minimums, or runs a known risk, as the assessor records
 * them.
 */
namespace Google.Play.Games.HardwareAssessor
{
    /// <summary>
    /// A minimum requirement the machine fails, or a risk it runs.
    /// </summary>
    public enum MinimumRequirementFailReason
    {
        BaseReqCpu,
        /// <summary>
        /// Fewer than 4 physical cores but at least 4 logical processors; BaseReqCoreCount is fewer
        /// than 4 logical processors.
        /// </summary>
        BaseReqCpuCores,
        BaseReqCoreCount,
        /// <summary>
        /// Below 4 GB of RAM; 4 GB up to under 8 GB gives BaseReqRamSize instead.
        /// </summary>
        BaseReqRam,
        BaseReqRamSize,
        BaseReqOsVersion,
        BaseReqGpu,
        BaseReqStorageType,
        BaseReqStorageSize,
        BaseReqStoragePerf,
        BaseReqStorageRandomPerf,
        BaseReqVirtualizationDisabled,
        RiskAmdInsufficientVideoMemory,
        RiskVirtualizationDeviceGuardFeatureOn,
        RiskVirtualizationDeviceGuardPartialSupport,
        /// <summary>
        /// This and FailedDisplayCheck come from AssessLaunchBlockers, not Assess.
        /// </summary>
        FailedDriverCheck,
        FailedDisplayCheck
    }
}
