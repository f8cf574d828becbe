/*
 * Tests how the hypervisor module turns an install-hypervisor exit code into the recorded enable
 * result and BIOS virtualization status, and how it builds the installer's command line. The first
 * test drives a whole run through TestService with scripted dialog answers and checks both the
 * printed output and the recorder's lines. The second calls the static argument builder directly.
 */
using System.IO;
using System.Threading.Tasks;
using Google.Draroro.Service;
using Google.Draroro.Service.SystemCompatibility;
using Xunit;

namespace Google.Draroro.Tests
{
    public class HypervisorModuleTests
    {
        /// <summary>
        /// Exit codes 5, 6 and 17 all record FailedToEnableOemDb and differ only in the BIOS
        /// status, while 1 and 18 both record Failed with UNKNOWN, so each case checks both fields.
        /// </summary>
        [Theory]
        // exit code, the enable result recorded (Failed 1, RecordNotFound 4, FailedToEnable 5,
        // FailedToEnableOemDb 6), and the BIOS v12n status.
        [InlineData("1", 1, "UNKNOWN")]
        [InlineData("2", 4, "NOT_ENABLED")]
        [InlineData("3", 5, "NOT_ENABLED")]
        [InlineData("5", 6, "UNKNOWN")]
        [InlineData("6", 6, "RECORD_FAILED_NOT_FOUND")]
        [InlineData("17", 6, "DATA_AREA_UPDATE_FAILED")]
        [InlineData("18", 1, "UNKNOWN")]
        public async Task EnableHypervisor_MapsTheExitCode(string exitCode, int enableResult, string biosStatus)
        {
            // Virtualization is off in the description so that the run reaches hypervisor
            // enablement; the exit code that step sees comes from INSTALL_HYPERVISOR_EXIT_CODE,
            // set for this run.
            var test = new TestService().Set("systemSpec.virtualizationEnabled=false");
            // Continue, do not try again, close.
            string output = await TestService.WithEnvironmentAsync(
                "INSTALL_HYPERVISOR_EXIT_CODE", exitCode, () => test.RunAsync("1\n2\n2\n"));

            Assert.Contains("Result: UserReceivedErrorDialog", output);
            // The trailing space anchors the number, since the recorder writes a space after the
            // descriptor; without it, descriptor=1 would also match a line with descriptor=17.
            Assert.Contains($"S_WINDOWS_HYPERVISOR_ENABLEMENT_FAILURE descriptor={enableResult} ", test.Recorded);
            // The status is searched for as a quoted JSON string inside the recorded details.
            Assert.Contains($"\"BIOS_V12N_STATUS_{biosStatus}\"", test.Recorded);
        }

        [Theory]
        [InlineData(false, 3, "--install-source \"Bss\"")]
        [InlineData(true, -1, "--install-source \"Bss\" --enable-virtualization")]
        [InlineData(true, 3, "--install-source \"Bss\" --enable-virtualization --oemdb-stage \"3\"")]
        public void InstallHypervisorArguments(bool canEnableVirtualization, int oemDbStage, string expectedEnd)
        {
            // The expected prefix reads DriverDir back from this environment rather than spelling
            // out a path.
            var environment = new BattlestarEnvironment(Directory.CreateTempSubdirectory().FullName, false, null);

            // The stage is added only together with --enable-virtualization and only when it is
            // not -1, so false with 3 and true with -1 both leave out --oemdb-stage.
            string arguments = HypervisorModule.GetInstallHypervisorArguments("--ghaxm", canEnableVirtualization,
                oemDbStage, "a.log", "b.log", environment);

            // Every value is quoted, and the hypervisor flag passed in comes after the two log
            // files and before the driver folder.
            Assert.StartsWith($"--log-file \"a.log\" --stdout-log-file \"b.log\" --ghaxm --driver-dir \"{environment.DriverDir}\" ",
                arguments);
            Assert.EndsWith(expectedEnd, arguments);
        }
    }
}
