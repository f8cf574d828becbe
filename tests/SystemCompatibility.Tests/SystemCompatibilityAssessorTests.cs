/*
 * Runs SystemCompatibilityAssessor.Assess and HardwareTierProvider on stub machines that differ
 * from stubs/machine.json only by the changes TestService.Set applies, in order, for each case.
 * The first theory expects exactly one minimum-requirement fail reason or none. The second reads
 * the virtualization and Hyper-V risk levels. The third maps core count and RAM to a tier.
 */
using System;
using System.Threading.Tasks;
using Google.Draroro.Service.SystemCompatibility;
using Google.Draroro.Stubs;
using Google.Play.Games.HardwareAssessor;
using Xunit;
using Reason = Google.Play.Games.HardwareAssessor.MinimumRequirementFailReason;

namespace Google.Draroro.Tests
{
    public class SystemCompatibilityAssessorTests
    {
        /// <summary>
        /// An integrated-graphics adapter with 512 MB of video memory. Cases that append a second
        /// videoMemoryMb of 2048 overwrite this value, because Set applies pairs left to right.
        /// </summary>
        private const string AmdApu =
            "systemSpec.gpuAdapters.0.name=\"AMD Radeon(TM) Graphics\";systemSpec.gpuAdapters.0.videoMemoryMb=512;";

        /// <summary>
        /// Related changes give different reasons. physicalCores=2 alone fails BaseReqCpuCores, but
        /// adding logicalProcessors=2 gives BaseReqCoreCount instead. virtualizationEnabled=false
        /// fails BaseReqVirtualizationDisabled only when oemDbStages is also emptied.
        /// </summary>
        [Theory]
        [InlineData("", null)]
        [InlineData("systemSpec.windowsBuild=18363", Reason.BaseReqOsVersion)]
        [InlineData("cpuSupported=false", Reason.BaseReqCpu)]
        [InlineData("systemSpec.physicalCores=2", Reason.BaseReqCpuCores)]
        [InlineData("systemSpec.physicalCores=2;systemSpec.logicalProcessors=2", Reason.BaseReqCoreCount)]
        [InlineData("systemSpec.ramMb=6144", Reason.BaseReqRamSize)]
        [InlineData("systemSpec.ramMb=3072", Reason.BaseReqRam)]
        [InlineData("systemSpec.userAppDataFolderDriveIsSsd=false", Reason.BaseReqStorageType)]
        [InlineData("systemSpec.userAppDataFolderDriveFreeSpaceMb=5000", Reason.BaseReqStorageSize)]
        [InlineData("systemSpec.gpuAdapters.0.featureLevel=\"11.1\"", Reason.BaseReqGpu)]
        [InlineData(AmdApu + "systemSpec.processorName=\"AMD Ryzen 5 3400G\"", Reason.RiskAmdInsufficientVideoMemory)]
        [InlineData(AmdApu + "systemSpec.processorName=\"AMD Ryzen 5 5600G\"", null)]
        [InlineData(AmdApu + "systemSpec.gpuAdapters.0.videoMemoryMb=2048", null)]
        [InlineData("deviceGuardRunning=true", Reason.RiskVirtualizationDeviceGuardFeatureOn)]
        [InlineData("deviceGuardPartiallySupported=true", Reason.RiskVirtualizationDeviceGuardPartialSupport)]
        [InlineData("systemSpec.virtualizationEnabled=false;oemDbStages=[]", Reason.BaseReqVirtualizationDisabled)]
        [InlineData("systemSpec.virtualizationEnabled=false", null)]
        public void Assess_FailsEachRequirementByItsRule(string changes, Reason? expected)
        {
            SystemCompatibilityAssessment assessment = Assess(changes);

            // The whole reason list is compared, so a case passes only if no other requirement
            // fails alongside the expected one.
            Assert.Equal(expected == null ? Array.Empty<Reason>() : new[] { expected.Value },
                assessment.MinReqFailReasons);
        }

        [Theory]
        [InlineData("", VirtualizationRiskLevel.Low, HyperVRiskLevel.Low)]
        [InlineData("systemSpec.virtualizationEnabled=false;hyperVBiosRisks=[\"SecureBootEnabled\"]",
            VirtualizationRiskLevel.High, HyperVRiskLevel.Medium)]
        [InlineData("hyperVBiosRisks=[\"SecureBootEnabled\",\"VfpmInvalidAllowlist\"]",
            VirtualizationRiskLevel.Low, HyperVRiskLevel.HighRisk)]
        public void Assess_RatesVirtualizationAndHyperVRisk(string changes, VirtualizationRiskLevel virtualization,
            HyperVRiskLevel hyperV)
        {
            VirtualizationAssessment assessment = Assess(changes).VirtualizationAssessment;

            Assert.Equal(virtualization, assessment.VirtualizationState);
            Assert.Equal(hyperV, assessment.HyperVEnablingRiskLevel);
        }

        /// <summary>
        /// The tier depends on cores and RAM together. 2 cores with 16384 MB and 8 cores with 6144
        /// MB both stay at T0, while 8 cores with 16384 MB reach T3.
        /// </summary>
        [Theory]
        [InlineData(2, 16384, Tier.T0)]
        [InlineData(8, 6144, Tier.T0)]
        [InlineData(4, 8192, Tier.T1)]
        [InlineData(6, 12288, Tier.T2)]
        [InlineData(8, 16384, Tier.T3)]
        public async Task HardwareTier_RanksCoresAndRam(int cores, long ramMb, Tier expected)
        {
            Machine machine = new TestService().Set($"systemSpec.physicalCores={cores};systemSpec.ramMb={ramMb}")
                .LoadMachine();

            Assert.Equal(expected, (await new HardwareTierProvider(machine).HardwareTierAssessmentTask).MachineTier);
        }

        private static SystemCompatibilityAssessment Assess(string changes)
        {
            // The allow-list's two checks are passed as delegates alongside a default-constructed
            // HardwareTierAssessment. That keeps these cases apart from the tier rules, which the
            // third theory checks through HardwareTierProvider.
            Machine machine = new TestService().Set(changes).LoadMachine();
            var allowList = new HardwareAllowList(machine);
            return SystemCompatibilityAssessor.Assess(allowList.IsCpuOnUmaBufferAllowList,
                allowList.CanEnableVirtualization, new HardwareTierAssessment(), machine.SystemSpec, machine);
        }
    }
}
