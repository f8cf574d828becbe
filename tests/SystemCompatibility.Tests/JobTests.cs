/*
 * Runs each compatibility job of the service end to end through TestService. TestService composes
 * the service from a machine description and from flags, which Set changes with
 * semicolon-separated path=value edits such as systemSpec.ramMb=2048. RunAsync feeds its input to
 * the run, one line per dialog answer, and returns what the run printed; Compose instead hands
 * back the composed service, so that a test can call the compatibility controller itself. The
 * assertions read the printed result and test.Recorded, the recorder's event lines. Two tests
 * reuse one TestService for a second run, whose outcome depends on what the first run left behind.
 */
using System.Threading;
using System.Threading.Tasks;
using Google.Draroro.Service.SystemCompatibility;
using Google.Play.Games.Observables;
using Xunit;
using HypervisorType = Google.Play.Games.HardwareAssessor.HypervisorType;
using Origin = Google.Draroro.Service.SystemCompatibility.ISystemCompatibilityModule.SystemCompatibilityAnalysisStartOrigin;

namespace Google.Draroro.Tests
{
    /// <summary>
    /// Each job of the service, run through the program's own wiring.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public async Task StartupCheck_CompatibleMachine_UpdatesStateAndScopeAndRecords()
        {
            // With Hyper-V left off, the default machine is offered hypervisor enablement (see
            // EnableHypervisor_RunsInstallHypervisor), so Hyper-V is turned on here to get a
            // compatible result.
            var test = new TestService().Set("systemSpec.hyperVEnabled=true");
            var module = test.Compose().SystemCompatibility;
            ISystemCompatibilityController controller = await module.GetController();

            Assert.True((await controller.CheckCanLaunchAsync()).IsSuccessful());
            SystemCompatibilityResult result = await controller.CheckCompatibilityAsync(Origin.Startup);
            // Recording goes on after the result is returned, so the test waits for it before it
            // reads test.Recorded at the end.
            await controller.WaitUntilAnalysisLoggingCompletesAsync();

            Assert.True(result.IsSuccessful());
            // Same rather than Equal: the published state must be the very result object that was
            // returned.
            Assert.Same(result, module.ObservableSystemCompatibilityState.GetCurrentState());
            Assert.True(module.SystemCompatibleScope.IsActive);
            // A follower's first value is the current published state; breaking after it ends the
            // enumeration instead of waiting for a later change.
            await foreach (bool compatible in module.SystemIsCompatibleState.AllChangesAsync(CancellationToken.None))
            {
                Assert.True(compatible);
                break;
            }

            Assert.Contains("STRUCTURED_LOG_COMPATIBILITY_CHECK_END_SUCCESS", test.Recorded);
        }

        [Fact]
        public async Task StartupCheck_TooFewCoresAndTooLittleRam_NamesBothRequirements()
        {
            string output = await new TestService()
                .Set("systemSpec.physicalCores=2;systemSpec.logicalProcessors=2;systemSpec.ramMb=2048")
                .RunAsync();

            // Two cores and 2048 MB fail both the core and the memory floors, and the output is
            // expected to name 4 physical cores and 8 GB together, not just the first failure.
            Assert.Contains("Result: UnsatisfiedBaseRequirements", output);
            Assert.Contains("4 physical CPU cores", output);
            Assert.Contains("8 GB of RAM", output);
        }

        /// <summary>
        /// The suppression variable hides a missing display, turning DisplayNotFound into None, but
        /// not a driver model of 2.6, which stays OutOfDateDrivers whether or not the variable is
        /// set.
        /// </summary>
        [Theory]
        [InlineData("systemSpec.gpuAdapters.0.driverModel=\"2.6\"", null, "OutOfDateDrivers")]
        [InlineData("systemSpec.gpuAdapters.0.driverModel=\"2.6\"", "true", "OutOfDateDrivers")]
        [InlineData("systemSpec.gpuAdapters.0.displayConnected=false", null, "DisplayNotFound")]
        [InlineData("systemSpec.gpuAdapters.0.displayConnected=false", "true", "None")]
        public async Task LaunchBlockers(string machine, string suppressed, string expected)
        {
            // Hyper-V is on so that, as in the first test, the machine otherwise passes and only
            // the change under test decides the result.
            var test = new TestService().Set("systemSpec.hyperVEnabled=true;" + machine);
            string output = await TestService.WithEnvironmentAsync(
                "GOOGLE_PLAY_GAMES_SUPPRESS_COMPATIBILITY_CHECK", suppressed, () => test.RunAsync());

            // The trailing newline anchors the result name, so that a longer name starting with
            // the expected one can't match.
            Assert.Contains($"Result: {expected}\n", output);
        }

        /// <summary>
        /// GHAXM onboarding is on in every case, and the default machine gives Ghaxm. Hyper-V gives
        /// Whpx. No virtualization, no drivers or a memory floor raised to 32768 MB give no
        /// hypervisor. Avast 22.0 blocks GHAXM unless the antivirus bailout is off. AVG 24.0 is
        /// allowed unless recent Avast and AVG are disallowed. An AMD processor needs both
        /// enableHaxmAmd and family 25, and family 21 is refused.
        /// </summary>
        [Theory]
        [InlineData("", HypervisorType.Ghaxm)]
        [InlineData("systemSpec.hyperVEnabled=true", HypervisorType.Whpx)]
        [InlineData("systemSpec.virtualizationEnabled=false", HypervisorType.NoHypervisor)]
        [InlineData("drivers={}", HypervisorType.NoHypervisor)]
        [InlineData("incompatibleSoftware.avastVersion=\"22.0\"", HypervisorType.NoHypervisor)]
        [InlineData("incompatibleSoftware.avastVersion=\"22.0\";onboardingFeature.enableHaxmAntivirusBailout=false", HypervisorType.Ghaxm)]
        [InlineData("incompatibleSoftware.avgVersion=\"24.0\"", HypervisorType.Ghaxm)]
        [InlineData("incompatibleSoftware.avgVersion=\"24.0\";onboardingFeature.haxmAllowRecentAvastAndAvg=false", HypervisorType.NoHypervisor)]
        [InlineData("cpu.cpuManufacturer=\"Amd\";cpu.processorFamily=21;onboardingFeature.enableHaxmAmd=true", HypervisorType.NoHypervisor)]
        [InlineData("cpu.cpuManufacturer=\"Amd\";cpu.processorFamily=25;onboardingFeature.enableHaxmAmd=true", HypervisorType.Ghaxm)]
        [InlineData("cpu.cpuManufacturer=\"Amd\";cpu.processorFamily=25", HypervisorType.NoHypervisor)]
        [InlineData("onboardingFeature.ghaxmMinMemoryMb=32768", HypervisorType.NoHypervisor)]
        public async Task HypervisorDetection(string changes, HypervisorType expected)
        {
            var service = new TestService().Set("onboardingFeature.enableHaxmOnboarding=true;" + changes).Compose();
            ISystemCompatibilityController controller = await service.SystemCompatibility.GetController();

            await controller.CheckCompatibilityAsync(Origin.Startup);

            // Read after the check, since the check is what sets the enabled hypervisor type.
            Assert.Equal(expected, service.Hypervisor.EnabledHypervisorType);
        }

        /// <summary>
        /// On the default machine, answering 1 with no exit code set ends in
        /// HypervisorRequiresRestart, while exit code 3 with answers 1, 2, 2 ends in the error
        /// dialog. A machine with no drivers and GHAXM onboarding gets GHAXM installed instead and
        /// is left with no blocker.
        /// </summary>
        [Theory]
        [InlineData("", null, "1\n", "HypervisorRequiresRestart", "S_WINDOWS_HYPERVISOR_ENABLEMENT_SUCCESS")]
        [InlineData("", "3", "1\n2\n2\n", "UserReceivedErrorDialog", "S_WINDOWS_HYPERVISOR_ENABLEMENT_FAILURE")]
        [InlineData("drivers={};onboardingFeature.enableHaxmOnboarding=true", null, "1\n", "None",
            "S_GHAXM_ENABLEMENT_SUCCESS")]
        public async Task EnableHypervisor_RunsInstallHypervisor(string changes, string exitCode, string input,
            string expected, string recorded)
        {
            var test = new TestService().Set(changes);
            string output = await TestService.WithEnvironmentAsync(
                "INSTALL_HYPERVISOR_EXIT_CODE", exitCode, () => test.RunAsync(input));

            Assert.Contains($"Result: {expected}\n", output);
            Assert.Contains(recorded, test.Recorded);
        }

        /// <summary>
        /// After the run continues with 1, the restart prompt gets 2, no answer at all, or 1. Only
        /// 1 leads to ExitAndRestart, and running out of input is recorded as a denial.
        /// </summary>
        [Theory]
        [InlineData("2\n", false, "DENY_REBOOT")]
        [InlineData("", false, "DENY_REBOOT")]
        [InlineData("1\n", true, "ACCEPT_REBOOT")]
        public async Task Restart_ExitsOnlyWhenAccepted(string answer, bool exits, string recorded)
        {
            var test = new TestService();
            string output = await test.RunAsync("1\n" + answer);

            Assert.Equal(exits, output.Contains("Exiting: ExitAndRestart"));
            Assert.Contains("STRUCTURED_LOG_STRONG_COMPATIBILITY_POPUP_" + recorded, test.Recorded);
        }

        /// <summary>
        /// A first run with virtualization off answers 1 twice and records a BIOS virtualization
        /// status change. A second service, composed from the same TestService, then sees
        /// virtualization on or still off. The compatibility state sent afterwards carries
        /// ENABLED_AFTER_ENABLEMENT_ATTEMPT or ENABLEMENT_RECEIVED_NO_REBOOT.
        /// </summary>
        [Theory]
        [InlineData("true", true, "ENABLED_AFTER_ENABLEMENT_ATTEMPT")]
        [InlineData("false", false, "ENABLEMENT_RECEIVED_NO_REBOOT")]
        public async Task BiosV12nAttempt_IsFollowedUpOnTheNextStart(string virtualizationNowOn, bool compatible,
            string status)
        {
            var test = new TestService().Set("systemSpec.virtualizationEnabled=false");
            await test.RunAsync("1\n1\n");
            Assert.Contains("S_SYSTEM_COMPATIBILITY_BIOS_V12N_STATUS_CHANGE", test.Recorded);

            // Hyper-V is on, so that only the virtualization setting decides the second result.
            var service = test.Set($"systemSpec.virtualizationEnabled={virtualizationNowOn};systemSpec.hyperVEnabled=true")
                .Compose();
            ISystemCompatibilityController controller = await service.SystemCompatibility.GetController();
            SystemCompatibilityResult result = await controller.CheckCompatibilityAsync(Origin.Startup);
            await controller.WaitUntilAnalysisLoggingCompletesAsync();
            // The user signs in again: the recorder's auth token changes.
            ((MutableObservable<string>)service.Recorder.RecorderAuthToken).Commit("signed-in", null, false);

            // These checks come after the token commit. The cast works because the recorder stub's
            // token is a MutableObservable, and the new value differs from the GUID it started
            // with, so the commit is written to followers before Commit returns.
            Assert.Equal(compatible, result.IsSuccessful());
            Assert.Equal(compatible ? "None" : "VirtualizationDisabled", result.IncompatibilityReason.ToString());
            // TrimEnd drops the final newline first; otherwise Split('\n') would end with an empty
            // string, and [^1] would pick that instead of the last line.
            string lastRecorded = test.Recorded.TrimEnd().Split('\n')[^1];
            // The last line must be the compatibility state sent after the token changed, not an
            // earlier event.
            Assert.StartsWith("S_COMPATIBILITY_STATE", lastRecorded);
            Assert.Contains($"\"biosV12nSetStatus\": \"BIOS_V12N_STATUS_{status}\"", lastRecorded);
        }

        [Fact]
        public async Task GhaxmReportedIncompatible_ChecksAgainWithoutGhaxm()
        {
            var test = new TestService().Set("onboardingFeature.enableHaxmOnboarding=true");
            string output = await test.RunAsync("", "--ghaxm-failed", "5");

            // With --ghaxm-failed and 5, the first check ends in None and the check after the
            // reported failure in HypervisorUnavailable, and the exit code is expected to be 1.
            Assert.Contains("Result: None", output);
            Assert.Contains("After GHAXM failed: HypervisorUnavailable", output);
            Assert.Equal(1, test.ExitCode);
        }

        [Fact]
        public async Task GameLaunchedOnGhaxm_IsKeptAcrossRestarts()
        {
            var test = new TestService().Set("onboardingFeature.enableHaxmOnboarding=true");
            // A run with --game-launched is expected to print that the launch was recorded.
            Assert.Contains("recorded: True", await test.RunAsync("", "--game-launched"));

            // No longer offered, GHAXM stays, and a later failure is put down to something else.
            string output = await test.Set("onboardingFeature.enableHaxmOnboarding=false")
                .RunAsync("", "--ghaxm-failed", "5");

            // Though GHAXM onboarding is now off, the failure after a recorded launch leaves the
            // result at None, and the recorder names GHAXM as the incoming hypervisor.
            Assert.Contains("After GHAXM failed: None", output);
            Assert.Contains("\"incomingHypervisor\": \"HYPERVISOR_TYPE_GHAXM\"", test.Recorded);
        }
    }
}
