/*
 * Holds Assess's virtualization findings: the BIOS virtualization risk, the Hyper-V risk level and
 * the firmware risks counted for it.
 */
using System.Collections.Generic;

namespace Google.Play.Games.HardwareAssessor
{
    public class VirtualizationAssessment
    {
        public VirtualizationRiskLevel VirtualizationState { get; init; }
        public HyperVRiskLevel HyperVEnablingRiskLevel { get; init; }
        public IReadOnlyCollection<HyperVBiosRisk> HyperVBiosRisks { get; init; }
    }
}
