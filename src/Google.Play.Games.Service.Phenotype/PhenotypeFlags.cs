/*
 * Groups flag sets; the onboarding flags start as a default instance rather than null.
 */
namespace Google.Play.Games.Service.Phenotype
{
    public class PhenotypeFlags
    {
        public OnboardingFeatureFlags OnboardingFeature { get; init; } = new OnboardingFeatureFlags();
    }
}
