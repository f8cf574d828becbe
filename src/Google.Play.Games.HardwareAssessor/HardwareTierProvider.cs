using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Draroro.Utils;
using Google.Play.Games.Service.HardwareInfo.API;

namespace Google.Play.Games.HardwareAssessor
{
    /// <summary>
    /// Ranks the machine by its physical cores and RAM: T0 below the minimum of 4 cores and 8 GB,
    /// T1 from there, T2 from 6 cores and 12 GB, T3 from 8 cores and 16 GB.
    /// </summary>
    public class HardwareTierProvider : IHardwareTierProvider
    {
        private readonly IHardwareInfoModule _hardwareInfoModule;
        private readonly Lazy<Task<HardwareTierAssessment>> _assessment;

        public HardwareTierProvider(IHardwareInfoModule hardwareInfoModule)
        {
            _hardwareInfoModule = Require.NotNull(hardwareInfoModule);
            _assessment = new Lazy<Task<HardwareTierAssessment>>(AssessAsync);
        }

        public Task<HardwareTierAssessment> HardwareTierAssessmentTask => _assessment.Value;

        private async Task<HardwareTierAssessment> AssessAsync()
        {
            SystemSpec spec = await _hardwareInfoModule.GetSystemSpecAsync(CancellationToken.None);
            bool Reaches(int cores, long ramGb) =>
                spec.PhysicalCores >= cores && spec.RamMb >= ramGb * 1024;

            Tier tier = Reaches(8, 16) ? Tier.T3
                : Reaches(6, 12) ? Tier.T2
                : Reaches(4, 8) ? Tier.T1
                : Tier.T0;
            return new HardwareTierAssessment { MachineTier = tier };
        }
    }
}
