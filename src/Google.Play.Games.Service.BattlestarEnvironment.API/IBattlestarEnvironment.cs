/*
 * Describes where and how the service runs: dev mode, the app data and driver folders, the Windows
 * version, a delayed compatibility check switch and the installer's parameters.
 */
using System;
using Google.Draroro.Shared.V1;

namespace Google.Play.Games.Service.BattlestarEnvironment.API
{
    /// <summary>
    /// Where and how the service runs.
    /// </summary>
    public interface IBattlestarEnvironment
    {
        bool IsDev { get; }

        string LocalAppDataDir { get; }

        string DriverDir { get; }

        Version WindowsVersion { get; }

        bool IsAtLeastWindows11 { get; }

        bool EnableDelayedCompatibilityCheck { get; }

        BattlestarInstallerParams BattlestarInstallerParams { get; }
    }
}
