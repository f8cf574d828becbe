using Google.Draroro.HardwareInfo;
using Google.Draroro.Utils;
using Google.Play.Games.HardwareAssessor;
using Google.Play.Games.Logging;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Google.Draroro.Service.SystemCompatibility
{
    /// <summary>
    /// A list of hardware that is allowed to run.
    /// </summary>
    public class HardwareAllowList : IHardwareAllowList
    {
        private static readonly HashSet<string> _motherboardBlocklist =
        new HashSet<string> {
        "H81M-K",
        "PRIME H410M-E",
        "PRIME H410M-K",
        "PRIME H510M-K R2.0",
        "PRIME B460M-A",
        "PRIME B460M-A R2.0",
        };
        private static readonly Logger _log = Logger.ForEnclosingType();
        private readonly IOemDb _oemDb;
        /// <summary>
        /// Unanchored, so it matches anywhere in the name: "AMD Ryzen 5 5600X 6-Core Processor"
        /// passes via "AMD Ryzen 5 5600", but "AMD Ryzen 7 3700X" fails because its model number
        /// starts with 3.
        /// </summary>
        private readonly Regex _allowedCpus = new Regex("AMD Ryzen \\d (PRO )?[4-7]\\d{3}");

        /// <summary>
        /// Return a new <see cref="HardwareAllowList"/>
        /// </summary>
        /// <param name="oemDb">The <see cref="IOemDb"/> to use to query data.</param>
        public HardwareAllowList(IOemDb oemDb)
        {
            _oemDb = Require.NotNull(oemDb);
        }

        /// <summary>
        /// Returns true if the given processor is in the UMA Buffer Size allow list.
        /// </summary>
        /// <param name="processor">Target processor.</param>
        public bool IsCpuOnUmaBufferAllowList(string processor)
        {
            // A null processor makes IsMatch throw instead of returning false.
            if (_allowedCpus.IsMatch(processor))
            {
                _log.Info($"CPU found on UMA buffer allowlist. " +
                    "UMA buffer size check will be bypassed.");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true if virtualization can be enabled on the current machine.
        /// This is an indicator of whether or not BIOS V12n code should run on
        /// the current machine and indicates the machine has passed the safe
        /// list.
        /// </summary>
        /// <returns>True if virtualization can be enabled.</returns>
        public bool CanEnableVirtualization(string motherboardManufacturer,
            string motherboardModel, string biosVersion)
        {
            // Looked up by "manufacturer:model" and BIOS version. Any non-null entry counts as
            // support, and the OEM database is asked only when no entry exists.
            var isAutomaticV12nSupported =
                VirtualizationDatabase.GetFirmwareVariable
                (motherboardManufacturer + ":" + motherboardModel,
                biosVersion) != null;

            if (isAutomaticV12nSupported)
            {
                _log.Info("BIOS v12n is supported by internal database.");
            }
            else
            {
                isAutomaticV12nSupported =
                    _oemDb.IsAutomaticVirtualizationSupported(GetOemDbStage());
                _log.Info($"BIOS v12n {isAutomaticV12nSupported:is|is not}" +
                    $" supported by oem_db.dll");
            }

            if (isAutomaticV12nSupported == false)
            {
                return isAutomaticV12nSupported;
            }

            // Checked only after support is confirmed, so a board accepted by either database is
            // still refused here. The match is exact and case-sensitive on the model alone.
            if (_motherboardBlocklist.Contains(motherboardModel))
            {
                _log.Info($"motherboard is blocked for automatic bios v12n");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Get the oem_db.dll level for this assessment.
        /// </summary>
        public int GetOemDbStage()
        {
            return 3;
        }
    }
}
