/*
 * Initializes the hypervisor module by storing the flags controller and caching the recorder
 * logger and CPU maker. It then starts flag sync, state persistence and compatibility logging
 * without awaiting them, so the returned task is already complete.
 */
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Service.HardwareInfo.API;
using Google.Play.Games.Service.Phenotype;

namespace Google.Draroro.Service.SystemCompatibility
{
    public partial class HypervisorModule
    {
        private const string StateKey = "hypervisor_module_state";

        private Task InitializeModuleAsync(IPhenotypeFlagsController phenotypeFlagsController,
            CancellationToken ct)
        {
            _phenotypeFlagsController = phenotypeFlagsController;
            _recorderLogger = _recorderModuleRef.GlobalRecorderLogger;
            // A missing CPU info reading is recorded as CpuManufacturer.Unknown rather than null.
            _cpuManufacturer = _hardwareInfoModule.GetCpuInfo()?.CpuManufacturer ?? CpuManufacturer.Unknown;
            _initialSyncAttemptTask = PhenotypeFlagsInitialSyncAttemptAsync();

            // Restores the kept state before returning, then writes each change.
            _ = _statePersister.PersistAsync(_dataStore, StateKey, _mutableStateObservable, ct);
            _ = LogCompatibilityInfoAsync();
            return Task.CompletedTask;
        }
    }
}
