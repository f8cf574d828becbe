/*
 * Checks how the compatibility module enforces a failed requirement and what
 * SystemCompatibilityResult reports. The first theory runs the whole program with Hyper-V on,
 * varying an environment variable, a bypass file or installer parameters, and reads the printed
 * result line. The second composes the service and asks its controller for a startup check. The
 * last two build results directly to show which reason or assessment drives each query.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Google.Draroro.Service.SystemCompatibility;
using Google.Play.Games.HardwareAssessor;
using Xunit;
using Origin = Google.Draroro.Service.SystemCompatibility.ISystemCompatibilityModule.SystemCompatibilityAnalysisStartOrigin;
using Reason = Google.Draroro.Service.SystemCompatibility.SystemIncompatibilityReasonWrapper.Types.SystemIncompatibilityReason;

namespace Google.Draroro.Tests
{
    public class SystemCompatibilityModuleTests
    {
        private const string NoCpu = "cpuSupported=false";
        private const string FewCores = "systemSpec.physicalCores=2;systemSpec.logicalProcessors=2";

        /// <summary>
        /// Suppression waives the core-count failure but not the CPU failure, while the bypass file
        /// waives the CPU failure. The failing Windows build reports None with no allowance at all.
        /// </summary>
        [Theory]
        [InlineData(NoCpu, "", "UnsatisfiedBaseRequirements")]
        [InlineData(NoCpu, "suppressed", "UnsatisfiedBaseRequirements")]
        [InlineData(NoCpu, "bypassed", "None")]
        [InlineData(FewCores, "", "UnsatisfiedBaseRequirements")]
        [InlineData(FewCores, "suppressed", "None")]
        [InlineData(FewCores, "dev", "None")]
        [InlineData(FewCores, "installer", "None")]
        [InlineData("systemSpec.windowsBuild=18363", "", "None")]
        public async Task EnforcementBars_HonourSuppressionAndBypass(string changes, string allowance, string expected)
        {
            var test = new TestService().Set("systemSpec.hyperVEnabled=true;" + changes);
            var args = new List<string>();
            if (allowance == "bypassed")
            {
                // The bypass is a file in the app data folder, which TestService keeps across its
                // starts.
                File.WriteAllText(Path.Combine(test.AppData, "SystemIncompatibilityBypassed"), "true");
            }
            else if (allowance == "installer")
            {
                string file = Path.Combine(test.AppData, "installer.json");
                File.WriteAllText(file, "{\"behaviorCustomization\": {\"systemCompatBehavior\": " +
                    "\"SYSTEM_COMPAT_BEHAVIOR_SKIP_IGNORE_USER_MISMATCH\"}}");
                // The installer file is passed by path with --installer-params, after
                // TestService's own options.
                args.AddRange(new[] { "--installer-params", file });
            }

            // "dev" sets DOTNET_ENVIRONMENT to Development, and "suppressed" sets the suppression
            // variable to "true". Other cases clear that variable, and it is cleared again after
            // the run.
            string output = await TestService.WithEnvironmentAsync(
                allowance == "dev" ? "DOTNET_ENVIRONMENT" : "GOOGLE_PLAY_GAMES_SUPPRESS_COMPATIBILITY_CHECK",
                allowance switch { "dev" => "Development", "suppressed" => "true", _ => null },
                () => test.RunAsync("", args.ToArray()));

            // Matching the newline keeps the check from accepting a longer result name.
            Assert.Contains($"Result: {expected}\n", output);
        }

        [Theory]
        [InlineData("systemSpec.gpuAdapters.0.name=\"AMD Radeon(TM) Graphics\";systemSpec.gpuAdapters.0.videoMemoryMb=512",
            Reason.AmdVideoMemory, "UMA frame buffer")]
        [InlineData("deviceGuardRunning=true", Reason.HypervisorUnavailable, "this Contoso Gamer 5000 while")]
        [InlineData("deviceGuardRunning=true;drivers={};onboardingFeature.enableHaxmOnboarding=true",
            Reason.HypervisorUnavailable, null)]
        public async Task WithoutHypervisor_ChecksWhatTheHypervisorNeeds(string changes, Reason expected,
            string message)
        {
            var service = new TestService().Set(changes).Compose();
            ISystemCompatibilityController controller = await service.SystemCompatibility.GetController();

            SystemCompatibilityResult result = await controller.CheckCompatibilityAsync(Origin.Startup);

            Assert.Equal(expected, result.IncompatibilityReason);
            // The first two cases do not request the hypervisor and carry a message. With drivers
            // emptied and enableHaxmOnboarding on, the result requests it and carries no message.
            Assert.Equal(message == null, result.RequestsEnableHypervisor());
            if (message == null)
            {
                Assert.Null(result.Message);
            }
            else
            {
                Assert.Contains(message, result.Message);
            }
        }

        [Theory]
        [InlineData(Reason.None, false, false)]
        [InlineData(Reason.HypervisorUnavailable, true, false)]
        [InlineData(Reason.VirtualizationHighRisk, true, false)]
        [InlineData(Reason.VirtualizationDisabled, false, false)]
        [InlineData(Reason.HypervisorRequiresRestart, false, true)]
        public void Result_RequestsByReason(Reason reason, bool requestsEnableHypervisor, bool requiresRestart)
        {
            var result = new SystemCompatibilityResult(reason);

            Assert.Equal(reason == Reason.None, result.IsSuccessful());
            Assert.Equal(requestsEnableHypervisor, result.RequestsEnableHypervisor());
            Assert.Equal(requiresRestart, result.RequiresRestart());
        }

        [Theory]
        [InlineData(VirtualizationRiskLevel.Low, HyperVRiskLevel.HighRisk)]
        [InlineData(VirtualizationRiskLevel.High, HyperVRiskLevel.Medium)]
        public void Result_ReadsTheAssessment(VirtualizationRiskLevel virtualization, HyperVRiskLevel hyperV)
        {
            SystemCompatibilityResult result = SystemCompatibilityResult.Success.WithAssessment(
                new SystemCompatibilityAssessment
                {
                    VirtualizationAssessment = new VirtualizationAssessment
                    {
                        VirtualizationState = virtualization, HyperVEnablingRiskLevel = hyperV
                    }
                });

            // WithAssessment leaves the shared Success instance without an assessment. The queries
            // follow the levels: Low virtualization counts as enabled, High requests enabling, and
            // HighRisk marks Hyper-V enabling as risky.
            Assert.Null(SystemCompatibilityResult.Success.Assessment);
            Assert.Equal(virtualization == VirtualizationRiskLevel.Low, result.HasVirtualizationEnabled());
            Assert.Equal(virtualization == VirtualizationRiskLevel.High, result.RequestsEnableVirtualization());
            Assert.Equal(hyperV == HyperVRiskLevel.HighRisk, result.IsHyperVEnablingRisky());
        }
    }
}
