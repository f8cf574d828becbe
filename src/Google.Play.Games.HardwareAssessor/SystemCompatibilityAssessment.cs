/*
 * Holds what SystemCompatibilityAssessor.Assess found: the failed requirements, the tier it was
 * given, the spec it measured and its virtualization findings, plus a one-line text form.
 */
using System.Collections.Generic;
using Google.Play.Games.Service.HardwareInfo.API;

namespace Google.Play.Games.HardwareAssessor
{
    /// <summary>
    /// How the machine measures up to the requirements of running games under a hypervisor.
    /// </summary>
    public class SystemCompatibilityAssessment
    {
        public ISet<MinimumRequirementFailReason> MinReqFailReasons { get; init; }
        public HardwareTierAssessment MachineTier { get; init; }
        public SystemSpec SystemSpec { get; init; }
        public VirtualizationAssessment VirtualizationAssessment { get; init; }
        /// <summary>
        /// Unlike the other properties this one can be set after construction; Assess leaves it at
        /// the enum's default.
        /// </summary>
        public Metrics.HypervisorType CurrentOrDesiredHypervisor { get; set; }

        public override string ToString()
        {
            // MachineTier may be null and prints as empty, but VirtualizationAssessment is read
            // without a null check, so it must be set or this throws.
            return $"failed=[{string.Join(", ", MinReqFailReasons)}] tier={MachineTier?.MachineTier}" +
                $" virtualization={VirtualizationAssessment.VirtualizationState}" +
                $" hyperVRisk={VirtualizationAssessment.HyperVEnablingRiskLevel}" +
                $" hypervisor={CurrentOrDesiredHypervisor}";
        }
    }
}
