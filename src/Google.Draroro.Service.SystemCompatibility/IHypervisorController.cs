using System.Threading.Tasks;
using Google.Play.Games.Metrics;

namespace Google.Draroro.Service.SystemCompatibility
{
    /// <summary>
    /// Finds and turns on the hypervisor games run under: WHPX or GHAXM.
    /// </summary>
    public interface IHypervisorController
    {
        bool GhaxmIncompatible { get; set; }

        /// <summary>
        /// The hypervisor that is on, or null where none is.
        /// </summary>
        Task<HypervisorInvariants> GetEnabledHypervisorAsync(bool isWindowsHypervisorActive,
            bool virtualizationEnabled);

        bool IsGhaxmDesired(bool canEnableVirtualization, bool isHyperVRisky);

        Task<SystemIncompatibilityReasonWrapper.Types.SystemIncompatibilityReason> EnableHypervisorAsync(
            string compatibilityCheckId, bool virtualizationEnabled, bool canEnableVirtualization,
            bool isHyperVRisky, IHardwareAllowList hardwareAllowList, bool forceEnableWhpx = false);

        /// <summary>
        /// Follows up a BIOS virtualization attempt now that virtualization is on.
        /// </summary>
        void OnBiosV12nEnabled();

        /// <summary>
        /// Follows up a BIOS virtualization attempt while virtualization is still off.
        /// </summary>
        BiosV12nStatus OnBiosV12nDisabled();

        /// <summary>
        /// Keeps the exit code of a game that failed on GHAXM before any game played.
        /// </summary>
        bool SetGhaxmExitCodeBeforeGamePlayed(long exitCode);

        /// <summary>
        /// Keeps that a game ran on GHAXM; false where GHAXM isn't on or it was kept before.
        /// </summary>
        bool TrySetSuccessfullyLaunchedAndroidGame();
    }
}
