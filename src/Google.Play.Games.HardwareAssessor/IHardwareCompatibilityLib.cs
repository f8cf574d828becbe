using System.Collections.Generic;

namespace Google.Play.Games.HardwareAssessor
{
    /// <summary>
    /// Windows' checks of the processor and firmware that the assessment asks for.
    /// </summary>
    public interface IHardwareCompatibilityLib
    {
        /// <summary>
        /// Whether the processor has virtualization extensions with second-level address
        /// translation (Intel VT-x with EPT, AMD-V with RVI).
        /// </summary>
        bool IsCpuSupported();

        /// <summary>
        /// Whether Device Guard (virtualization-based security) is running.
        /// </summary>
        bool IsDeviceGuardRunning();

        /// <summary>
        /// Whether the hardware supports Device Guard only in part.
        /// </summary>
        bool IsDeviceGuardPartiallySupported();

        IReadOnlyCollection<HyperVBiosRisk> GetHyperVBiosRisks();
    }
}
