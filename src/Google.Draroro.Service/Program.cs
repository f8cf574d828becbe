/*
 * Runs one compatibility pass from the command line and prints its outcome. After building the
 * service and awaiting both controllers, it checks launch blockers, then full compatibility, then
 * enables a hypervisor if the result asks for one; restart handling may end the run there.
 * Otherwise the optional GHAXM-failure and game-launch steps follow, and both returns first wait
 * for analysis logging.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Google.Draroro.Service.SystemCompatibility;
using SystemCompatibilityAnalysisStartOrigin = Google.Draroro.Service.SystemCompatibility.ISystemCompatibilityModule.SystemCompatibilityAnalysisStartOrigin;

namespace Google.Draroro.Service
{
    /// <summary>
    /// Starts the service's compatibility flow: checks the system, turns on a hypervisor where
    /// that is what it lacks, and offers the restart that needs.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Options that take no value; every other option consumes the argument after it.
        /// </summary>
        private static readonly string[] _flagOptions = { "--delayed-check", "--game-launched" };

        public static Task<int> Main(string[] args) => RunAsync(args, Console.In, Console.Out);

        /// <summary>
        /// Runs the flow; 0 when the system is compatible at the end, else 1.
        /// </summary>
        public static async Task<int> RunAsync(string[] args, TextReader input, TextWriter output)
        {
            var options = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                // A repeated option keeps its last value. For example, "--flags f.json
                // --delayed-check" gives {--flags: "f.json", --delayed-check: ""}.
                options[args[i]] = _flagOptions.Contains(args[i]) ? "" : args[++i];
            }

            var service = new BattlestarService(options, input, output);
            ISystemCompatibilityController controller = await service.SystemCompatibility.GetController();
            IHypervisorController hypervisorController = await service.Hypervisor.Controller;

            SystemCompatibilityResult result = await controller.CheckCanLaunchAsync();
            // The full check runs only when nothing blocks a launch; otherwise the launch-blocking
            // result flows on unchanged.
            if (result.IsSuccessful())
            {
                result = await controller.CheckCompatibilityAsync(SystemCompatibilityAnalysisStartOrigin.Startup);
            }

            if (result.RequestsEnableHypervisor())
            {
                result = await controller.EnableHypervisorAsync(result);
            }

            Print(output, "Result", result);
            int exitCode = result.IsSuccessful() ? 0 : 1;
            // Two routes lead here: a result whose reason is HypervisorRequiresRestart, or one
            // built to force WHPX on.
            if (result.RequiresRestart() || result.RequestsRestart())
            {
                bool exiting = false;
                await controller.AskAndTryRestartAsync(result, reason =>
                {
                    output.WriteLine($"Exiting: {reason}");
                    exiting = true;
                });
                // The callback sets exiting only when the controller decides to exit. In that case
                // the GHAXM and game-launch steps are skipped, and the exit code from the result
                // above is returned.
                if (exiting)
                {
                    await controller.WaitUntilAnalysisLoggingCompletesAsync();
                    return exitCode;
                }
            }

            if (options.TryGetValue("--ghaxm-failed", out string ghaxmExitCode))
            {
                hypervisorController.SetGhaxmExitCodeBeforeGamePlayed(long.Parse(ghaxmExitCode));
                await controller.SetGhaxmIncompatibleAsync();
                // Reads the state that the re-check published, since SetGhaxmIncompatibleAsync
                // returns no result of its own.
                result = service.SystemCompatibility.ObservableSystemCompatibilityState.GetCurrentState();
                Print(output, "After GHAXM failed", result);
                exitCode = result.IsSuccessful() ? 0 : 1;
            }

            if (options.ContainsKey("--game-launched"))
            {
                output.WriteLine(
                    $"Game launched on GHAXM recorded: {hypervisorController.TrySetSuccessfullyLaunchedAndroidGame()}");
            }

            await controller.WaitUntilAnalysisLoggingCompletesAsync();
            return exitCode;
        }

        private static void Print(TextWriter output, string label, SystemCompatibilityResult result)
        {
            output.WriteLine($"{label}: {result.IncompatibilityReason}");
            if (result.Title != null)
            {
                output.WriteLine(result.Title);
            }

            if (result.Message != null)
            {
                output.WriteLine(result.Message);
            }
        }
    }
}
