/*
 * Builds the service's module graph from parsed command-line options and the console streams. The
 * environment comes first, since its data folder backs both the file data store and the recorder
 * log. The data store is then shared by the runtime settings and the hypervisor module, and the
 * hypervisor module is handed on to the compatibility module. One machine object fills several
 * hardware-facing parameters of both modules.
 */
using System.Collections.Generic;
using System.IO;
using Google.Draroro.Service.RuntimeSettings;
using Google.Draroro.Service.SystemCompatibility;
using Google.Draroro.Shared.V1;
using Google.Draroro.Stubs;
using Google.Play.Games.DataStore;
using Google.Play.Games.HardwareAssessor;
using Google.Play.Games.Service.UI;
using Google.Protobuf;

namespace Google.Draroro.Service
{
    /// <summary>
    /// The service's modules, joined as the program runs them, with the stand-ins of stubs/ for
    /// the Windows-side hosts. The options name their inputs.
    /// </summary>
    public class BattlestarService
    {
        public BattlestarService(IReadOnlyDictionary<string, string> options, TextReader input,
            TextWriter output)
        {
            // Without --installer-params the installer parameters stay null; otherwise the named
            // file is read and parsed as JSON into the message, so an unreadable or malformed file
            // throws during construction.
            string installerParamsFile = options.GetValueOrDefault("--installer-params");
            Environment = new BattlestarEnvironment(options.GetValueOrDefault("--app-data"),
                options.ContainsKey("--delayed-check"),
                installerParamsFile == null
                    ? null
                    : JsonParser.Default.Parse<BattlestarInstallerParams>(File.ReadAllText(installerParamsFile)));

            var machine = Machine.Load(options.GetValueOrDefault("--machine", "stubs/machine.json"));
            var dataStore = new FileDataStore(Environment.LocalAppDataDir);
            var runtimeSettings = new RuntimeSettingsModule(dataStore);
            var dialogService = new ConsoleDialogService(input, output);
            Recorder = new RecorderModule(Path.Combine(Environment.LocalAppDataDir, "recorder.log"));
            Hypervisor = new HypervisorModule(dataStore, Recorder, runtimeSettings, machine, dialogService,
                new PhenotypeModule(options.GetValueOrDefault("--flags", "stubs/flags.json")), machine,
                Environment, new StatePersister(), new Kernel32NativeMethods());
            // Logging is turned on through the object initializer, after the constructor has run.
            SystemCompatibility = new SystemCompatibilityModule(Recorder, dialogService, Hypervisor,
                runtimeSettings, machine, machine, Environment, machine, new HardwareTierProvider(machine))
            {
                IsLoggingEnabled = true
            };
        }

        public BattlestarEnvironment Environment { get; }

        public RecorderModule Recorder { get; }

        public HypervisorModule Hypervisor { get; }

        public SystemCompatibilityModule SystemCompatibility { get; }
    }
}
