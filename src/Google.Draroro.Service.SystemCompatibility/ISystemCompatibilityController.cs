using System;
using System.Threading.Tasks;
using SystemCompatibilityAnalysisStartOrigin = Google.Draroro.Service.SystemCompatibility.ISystemCompatibilityModule.SystemCompatibilityAnalysisStartOrigin;

namespace Google.Draroro.Service.SystemCompatibility
{
    public interface ISystemCompatibilityController
    {
        /// <summary>
        /// Checks what blocks any launch: GPU drivers and a display.
        /// </summary>
        Task<SystemCompatibilityResult> CheckCanLaunchAsync();

        Task<SystemCompatibilityResult> CheckCompatibilityAsync(SystemCompatibilityAnalysisStartOrigin origin);

        /// <summary>
        /// Turns on a hypervisor, for a result that requests it.
        /// </summary>
        Task<SystemCompatibilityResult> EnableHypervisorAsync(SystemCompatibilityResult previousResult);

        /// <summary>
        /// Offers to restart, for a result that requires it; rebootAndRelaunch exits the service.
        /// </summary>
        Task AskAndTryRestartAsync(SystemCompatibilityResult previousResult,
            Action<ServiceExitReason> rebootAndRelaunch);

        /// <summary>
        /// Marks GHAXM incompatible, as a game failed on it, and checks the system again.
        /// </summary>
        Task SetGhaxmIncompatibleAsync();

        Task WaitUntilAnalysisLoggingCompletesAsync();
    }
}
