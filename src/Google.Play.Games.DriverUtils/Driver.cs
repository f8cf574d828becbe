using System.IO;

namespace Google.Play.Games.DriverUtils
{
    /// <summary>
    /// A kernel driver the service installs: its service name and its .sys file.
    /// </summary>
    public class Driver
    {
        private Driver(string serviceName, string sysFilePath)
        {
            ServiceName = serviceName;
            SysFilePath = sysFilePath;
        }

        public string ServiceName { get; }

        public string SysFilePath { get; }

        public static Driver Ghaxm(string driverDir) =>
            new Driver("ghaxm", Path.Combine(driverDir, "ghaxm.sys"));
    }
}
