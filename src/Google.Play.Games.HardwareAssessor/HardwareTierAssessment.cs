/*
 * Carries the assessed machine tier, set only at initialization.
 */
namespace Google.Play.Games.HardwareAssessor
{
    public class HardwareTierAssessment
    {
        public Tier MachineTier { get; init; }
    }
}
