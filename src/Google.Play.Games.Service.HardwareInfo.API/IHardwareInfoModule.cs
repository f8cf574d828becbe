using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Play.Games.Service.HardwareInfo.API
{
    /// <summary>
    /// The machine's hardware and software as Windows reports them.
    /// </summary>
    public interface IHardwareInfoModule
    {
        Task<SystemSpec> GetSystemSpecAsync(CancellationToken ct);

        Task<IReadOnlyCollection<GpuAdapter>> GetGpuAdaptersAsync(CancellationToken ct);

        Task<IncompatibleSoftware> GetIncompatibleSoftwareAsync();

        /// <summary>
        /// In megabytes, the unit the tests' thresholds such as 6144 and 3072 use.
        /// </summary>
        Task<long> GetRamSizeMbAsync();

        /// <summary>
        /// The processor's identity, or null where it can't be read.
        /// </summary>
        CpuInfo GetCpuInfo();
    }
}
