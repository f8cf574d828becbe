/*
 * Processor makers the service tells apart; Unknown, being first, is the default.
 */
namespace Google.Play.Games.Service.HardwareInfo.API
{
    public enum CpuManufacturer
    {
        Unknown,
        Intel,
        Amd
    }
}
