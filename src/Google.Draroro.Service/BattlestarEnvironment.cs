using System;
using System.IO;
using Google.Draroro.Shared.V1;
using Google.Play.Games.Service.BattlestarEnvironment.API;

namespace Google.Draroro.Service
{
    /// <summary>
    /// Where and how this service runs, as its process is started.
    /// </summary>
    public class BattlestarEnvironment : IBattlestarEnvironment
    {
        /// <param name="localAppDataDir">The service's data folder; null for the one under the
        /// user's local application data.</param>
        public BattlestarEnvironment(string localAppDataDir, bool enableDelayedCompatibilityCheck,
            BattlestarInstallerParams battlestarInstallerParams)
        {
            localAppDataDir ??= Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Play Games");
            LocalAppDataDir = Directory.CreateDirectory(localAppDataDir).FullName;
            EnableDelayedCompatibilityCheck = enableDelayedCompatibilityCheck;
            BattlestarInstallerParams = battlestarInstallerParams;
        }

        /// <summary>
        /// A development environment, as .NET marks one.
        /// </summary>
        public bool IsDev => Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") == "Development";

        public string LocalAppDataDir { get; }

        public string DriverDir => Path.Combine(AppContext.BaseDirectory, "drivers");

        public Version WindowsVersion => Environment.OSVersion.Version;

        public bool IsAtLeastWindows11 => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000);

        public bool EnableDelayedCompatibilityCheck { get; }

        public BattlestarInstallerParams BattlestarInstallerParams { get; }
    }
}
