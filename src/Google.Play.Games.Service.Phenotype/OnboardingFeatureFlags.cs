/*
 * Holds the onboarding flags for GHAXM, each set once at construction; any flag left unset is
 * false, zero or null.
 */
namespace Google.Play.Games.Service.Phenotype
{
    /// <summary>
    /// The flags that decide whether a machine is offered GHAXM.
    /// </summary>
    public class OnboardingFeatureFlags
    {
        public bool EnableHaxmOnboarding { get; init; }
        public bool EnableHaxmAmd { get; init; }
        public bool ShouldRevertHaxm { get; init; }
        public bool ShouldRevertHaxmAmd { get; init; }
        public bool EnableHaxmAntivirusBailout { get; init; }
        public bool HaxmAllowRecentAvastAndAvg { get; init; }
        /// <summary>
        /// Version strings stay null when unset, like the versions in IncompatibleSoftware.
        /// </summary>
        public string HaxmMinimumAvastVersion { get; init; }
        public string HaxmMinimumAvgVersion { get; init; }
        public bool RestrictGhaxmAmdProcessorFamilies { get; init; }
        public long GhaxmMinMemoryMb { get; init; }
    }
}
