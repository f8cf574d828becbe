using System;
using System.ServiceProcess;

namespace Google.Play.Games.DriverUtils
{
    /// <summary>
    /// Windows' view of drivers and services.
    /// </summary>
    public interface IDriverManager
    {
        ServiceControllerStatus Status(string serviceName);

        ServiceControllerStatus Status(Driver driver);

        bool IsInstalled(Driver driver);

        /// <summary>
        /// The version the driver's registration names.
        /// </summary>
        Version InstalledVersion(Driver driver);

        /// <summary>
        /// The version of the driver's .sys file on disk.
        /// </summary>
        Version InstalledSysFileVersion(Driver driver);
    }
}
