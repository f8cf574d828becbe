/*
 * Names the hypervisor in use, with a value for none.
 */
namespace Google.Play.Games.HardwareAssessor
{
    public enum HypervisorType
    {
        NoHypervisor,
        Whpx,
        Ghaxm
    }
}
