/*
 * Hands out a task that completes with the machine's hardware tier assessment.
 */
using System.Threading.Tasks;

namespace Google.Play.Games.HardwareAssessor
{
    public interface IHardwareTierProvider
    {
        Task<HardwareTierAssessment> HardwareTierAssessmentTask { get; }
    }
}
