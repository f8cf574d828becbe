using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Google.Draroro.Service;
using Google.Draroro.Stubs;
using Xunit;

// The tests set environment variables that the service reads.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Google.Draroro.Tests
{
    /// <summary>
    /// The service on a machine and flags of the test's own, started as the program starts it,
    /// with the stand-ins of stubs/ and a data folder kept across its starts.
    /// </summary>
    internal sealed class TestService
    {
        /// <summary>
        /// Field initializers run before the static constructor body, so the stubs folder is found
        /// before PATH is changed.
        /// </summary>
        private static readonly string _stubsDir = FindStubsDir();

        static TestService()
        {
            // InstallHypervisor.exe is found on PATH.
            Environment.SetEnvironmentVariable("PATH",
                _stubsDir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public string AppData { get; } = Directory.CreateTempSubdirectory().FullName;

        public JsonNode Machine { get; } = Load("machine.json");

        public JsonNode Flags { get; } = Load("flags.json");

        public int ExitCode { get; private set; }

        public string Recorded => File.ReadAllText(Path.Combine(AppData, "recorder.log"));

        /// <summary>
        /// Sets "path=json" pairs, separated by ';', in the machine or, under onboardingFeature, the flags.
        /// </summary>
        public TestService Set(string changes)
        {
            foreach (string change in changes.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                // Only the first '=' splits, so the JSON value may itself contain '='.
                string[] pathAndValue = change.Split('=', 2);
                string[] path = pathAndValue[0].Split('.');
                JsonNode node = path[0] == "onboardingFeature" ? Flags : Machine;
                for (int i = 0; i < path.Length - 1; i++)
                {
                    // A numeric segment indexes an array, so "disks.0.size=8" sets size on the
                    // first element of disks.
                    node = int.TryParse(path[i], out int index) ? node[index] : node[path[i]];
                }

                // The last segment is always taken as a property name, never as an array index.
                node[path[^1]] = JsonNode.Parse(pathAndValue[1]);
            }

            return this;
        }

        public Dictionary<string, string> Options()
        {
            string machineFile = Path.Combine(AppData, "machine.json");
            string flagsFile = Path.Combine(AppData, "flags.json");
            // The files are rewritten on every call, so changes made with Set since the last start
            // take effect.
            File.WriteAllText(machineFile, Machine.ToJsonString());
            File.WriteAllText(flagsFile, Flags.ToJsonString());
            return new Dictionary<string, string>
            {
                ["--machine"] = machineFile, ["--flags"] = flagsFile, ["--app-data"] = AppData
            };
        }

        /// <summary>
        /// Reads back the machine file just written, including any changes made with Set.
        /// </summary>
        public Machine LoadMachine() => Stubs.Machine.Load(Options()["--machine"]);

        // The service starts off the test framework's synchronization context, as in the program.
        public BattlestarService Compose(string input = "") =>
            Task.Run(() => new BattlestarService(Options(), new StringReader(input), TextWriter.Null)).Result;

        /// <summary>
        /// Runs the program with the scripted standard input; returns what it printed.
        /// </summary>
        public async Task<string> RunAsync(string input = "", params string[] args)
        {
            var arguments = new List<string>();
            foreach (var option in Options())
            {
                arguments.Add(option.Key);
                arguments.Add(option.Value);
            }

            arguments.AddRange(args);
            var output = new StringWriter();
            // Runs off the test framework's synchronization context, as the service does in
            // Compose.
            ExitCode = await Task.Run(() => Program.RunAsync(arguments.ToArray(), new StringReader(input), output));
            return output.ToString();
        }

        public static async Task<T> WithEnvironmentAsync<T>(string name, string value, Func<Task<T>> action)
        {
            Environment.SetEnvironmentVariable(name, value);
            try
            {
                return await action();
            }
            finally
            {
                // The variable is removed afterwards, whatever value it held before.
                Environment.SetEnvironmentVariable(name, null);
            }
        }

        private static JsonNode Load(string name) => JsonNode.Parse(File.ReadAllText(Path.Combine(_stubsDir, name)));

        private static string FindStubsDir()
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the build output until a folder holding stubs/machine.json is reached.
            while (!File.Exists(Path.Combine(directory.FullName, "stubs", "machine.json")))
            {
                directory = directory.Parent;
            }

            return Path.Combine(directory.FullName, "stubs");
        }
    }
}
