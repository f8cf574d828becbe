// Stand-in for Windows' reports of the machine: its hardware and software (WMI, DXGI, CPUID),
// its driver and service manager, the OEM database oem_db.dll and the hardware compatibility
// library. Each answers from a machine description file; stubs/machine.json shows every field.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Google.Draroro.HardwareInfo;
using Google.Play.Games.DriverUtils;
using Google.Play.Games.HardwareAssessor;
using Google.Play.Games.Service.HardwareInfo.API;

namespace Google.Draroro.Stubs
{
    public class Machine : IHardwareInfoModule, IDriverManager, IOemDb, IHardwareCompatibilityLib
    {
        private static readonly JsonSerializerOptions _jsonOptions =
            new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };

        public SystemSpec SystemSpec { get; init; }
        public CpuInfo Cpu { get; init; }
        public IncompatibleSoftware IncompatibleSoftware { get; init; } = new IncompatibleSoftware();

        /// <summary>
        /// The installed drivers by service name.
        /// </summary>
        public Dictionary<string, InstalledDriver> Drivers { get; init; } = new Dictionary<string, InstalledDriver>();

        public Dictionary<string, ServiceControllerStatus> Services { get; init; } =
            new Dictionary<string, ServiceControllerStatus>();

        /// <summary>
        /// The oem_db.dll stages at which the board supports turning on virtualization.
        /// </summary>
        public int[] OemDbStages { get; init; } = Array.Empty<int>();

        public bool CpuSupported { get; init; }
        public bool DeviceGuardRunning { get; init; }
        public bool DeviceGuardPartiallySupported { get; init; }
        public HyperVBiosRisk[] HyperVBiosRisks { get; init; } = Array.Empty<HyperVBiosRisk>();

        public static Machine Load(string path) =>
            JsonSerializer.Deserialize<Machine>(File.ReadAllText(path), _jsonOptions);

        public Task<SystemSpec> GetSystemSpecAsync(CancellationToken ct) => Task.FromResult(SystemSpec);

        public Task<IReadOnlyCollection<GpuAdapter>> GetGpuAdaptersAsync(CancellationToken ct) =>
            Task.FromResult<IReadOnlyCollection<GpuAdapter>>(SystemSpec.GpuAdapters);

        public Task<IncompatibleSoftware> GetIncompatibleSoftwareAsync() => Task.FromResult(IncompatibleSoftware);

        public Task<long> GetRamSizeMbAsync() => Task.FromResult(SystemSpec.RamMb);

        public CpuInfo GetCpuInfo() => Cpu;

        /// <summary>
        /// A service the description doesn't name is stopped.
        /// </summary>
        public ServiceControllerStatus Status(string serviceName) =>
            Services.GetValueOrDefault(serviceName, ServiceControllerStatus.Stopped);

        public ServiceControllerStatus Status(Driver driver) => Status(driver.ServiceName);

        public bool IsInstalled(Driver driver) => Drivers.ContainsKey(driver.ServiceName);

        public Version InstalledVersion(Driver driver) => Drivers[driver.ServiceName].Version;

        public Version InstalledSysFileVersion(Driver driver) => Drivers[driver.ServiceName].SysFileVersion;

        public bool IsAutomaticVirtualizationSupported(int stage) => OemDbStages.Contains(stage);

        public bool IsCpuSupported() => CpuSupported;

        public bool IsDeviceGuardRunning() => DeviceGuardRunning;

        public bool IsDeviceGuardPartiallySupported() => DeviceGuardPartiallySupported;

        public IReadOnlyCollection<HyperVBiosRisk> GetHyperVBiosRisks() => HyperVBiosRisks;

        public class InstalledDriver
        {
            public Version Version { get; init; }
            public Version SysFileVersion { get; init; }
        }
    }
}
