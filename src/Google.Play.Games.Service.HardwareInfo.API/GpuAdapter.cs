using System;

namespace Google.Play.Games.Service.HardwareInfo.API
{
    /// <summary>
    /// A display adapter.
    /// </summary>
    public class GpuAdapter
    {
        public string Name { get; init; }
        public bool IsIntegrated { get; init; }

        /// <summary>
        /// Dedicated video memory, or for an integrated adapter its UMA frame buffer.
        /// </summary>
        public long VideoMemoryMb { get; init; }

        /// <summary>
        /// The highest Direct3D feature level, such as 12.1.
        /// </summary>
        public Version FeatureLevel { get; init; }

        /// <summary>
        /// The Windows Display Driver Model version of its driver, such as 2.7.
        /// </summary>
        public Version DriverModel { get; init; }

        public bool DisplayConnected { get; init; }
    }
}
