namespace Google.Play.Games.Service.HardwareInfo.API
{
    /// <summary>
    /// The processor's maker, family and model, as CPUID reports them.
    /// </summary>
    public class CpuInfo
    {
        public CpuManufacturer CpuManufacturer { get; init; }
        public int ProcessorFamily { get; init; }
        public int ProcessorModel { get; init; }
    }
}
