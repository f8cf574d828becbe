/*
 * Assembles the hardware details record from the assessment's system spec, plus fresh queries for
 * RAM size and GPU adapters, awaited one after the other.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Metrics;
using Google.Play.Games.Service.HardwareInfo.API;

namespace Google.Play.Games.HardwareAssessor
{
    /// <summary>
    /// The hardware facts recorded with a compatibility check.
    /// </summary>
    public static class HardwareDetailsRetriever
    {
        public static async Task<HwDetails> GetHardwareDetailsAsync(IHardwareInfoModule hardwareInfo,
            SystemCompatibilityAssessment assessment)
        {
            SystemSpec spec = assessment.SystemSpec;
            // Null processor and GPU names are replaced with empty strings.
            var details = new HwDetails
            {
                ProcessorName = spec.ProcessorName ?? "",
                PhysicalCores = spec.PhysicalCores,
                RamMb = await hardwareInfo.GetRamSizeMbAsync(),
                WindowsBuild = spec.WindowsBuild
            };
            // The GPU query gets no cancellation token, so the record waits for it to finish.
            var adapters = await hardwareInfo.GetGpuAdaptersAsync(CancellationToken.None);
            details.GpuNames.AddRange(adapters.Select(adapter => adapter.Name ?? ""));
            return details;
        }
    }
}
