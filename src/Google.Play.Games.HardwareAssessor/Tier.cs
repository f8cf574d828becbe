/*
 * Machine tiers T0 to T3, with Unknown first as the enum's default.
 */
namespace Google.Play.Games.HardwareAssessor
{
    public enum Tier
    {
        Unknown,
        T0,
        T1,
        T2,
        T3
    }
}
