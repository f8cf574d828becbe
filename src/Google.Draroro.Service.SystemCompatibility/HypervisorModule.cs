/*
 * Picks the hypervisor for the session, runs an installer process to enable one when needed, and
 * records the outcome in the module state and recorder events. GetEnabledHypervisorAsync chooses
 * WHPX when the Windows hypervisor is active; otherwise it chooses GHAXM only if phenotype flags,
 * onboarding state, compatibility checks, virtualization and the installed driver all allow it.
 * EnableHypervisorAsync runs a dialog and retry loop around InstallGhaxm or EnableWhpx, and both
 * of these call RunInstallHypervisor, whose exit code is mapped to an enable result and a BIOS
 * virtualization status. Both public async entry points first await _initialSyncAttemptTask so
 * that flags have had a chance to sync. Most state fields are written through Mutate helpers that
 * either write once or write only on change.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Google.Draroro.HardwareInfo;
using Google.Draroro.Scoping;
using Google.Draroro.Scoping.BssStages;
using Google.Draroro.Service.RuntimeSettings;
using Google.Draroro.Service.SystemCompatibility;
using Google.Draroro.Service.Util;
using Google.Draroro.Utils;
using Google.Draroro.Utils.SystemNative;
using Google.Play.Games.DataStore;
using Google.Play.Games.DriverUtils;
using Google.Play.Games.HardwareAssessor;
using Google.Play.Games.Logging;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Play.Games.Service.HardwareInfo.API;
using Google.Play.Games.Service.Phenotype;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.Resources;
using Google.Play.Games.Service.UI;
using Microsoft.Win32;
using DialogOutcome = Google.Play.Games.Service.UI.DialogOutcome;
using HypervisorType = Google.Play.Games.HardwareAssessor.HypervisorType;

namespace Google.Draroro.Service.SystemCompatibility
{
    public partial class HypervisorModule : Module<Runnable>, IHypervisorModule, IHypervisorController
    {
        /// <summary>
        /// Value passed to the installer's --install-source argument; GetInstallHypervisorArguments
        /// only ever passes Bss, which interpolates as its name.
        /// </summary>
        private enum InstallSource
        {
            Unspecified,
            Fresh,
            Update,
            Bss,
            Unknown
        }

        /// <summary>
        /// Outcome of one enable attempt. The value is cast to long and logged as an event
        /// descriptor, so reordering members changes the logged numbers (Success is 0, Failed is 1,
        /// and so on).
        /// </summary>
        private enum HypervisorEnableResult
        {
            Success,
            Failed,
            UserDeclinedUac,
            UserDeclinedDialog,
            VirtualizationRecordNotFound,
            VirtualizationFailedToEnable,
            VirtualizationFailedToEnableOemDb
        }

        /// <summary>
        /// Opened from the failure dialog when the user picks the help-center action.
        /// </summary>
        private const string HypervisorHelpUrl =
            "https://support.google.com/googleplay?p=installation_help";
        /// <summary>
        /// Native error code checked on a Win32Exception from Process.Start; when it matches,
        /// RunInstallHypervisor returns UserDeclinedUac instead of Failed.
        /// </summary>
        private const int Win32ErrorCancelled = 1223;
        private readonly IDataStore _dataStore;
        private readonly IRecorderModule _recorderModuleRef;
        private readonly IRuntimeSettingsModule _runtimeSettingsModuleRef;
        private readonly IDriverManager _driverManager;
        private readonly IDialogService _dialogService;
        private readonly IPhenotypeModule _phenotypeModuleRef;
        private readonly IHardwareInfoModule _hardwareInfoModule;
        private readonly IBattlestarEnvironment _battlestarEnvironment;
        private readonly ProcessUtil _processUtil;
        /// <summary>
        /// Holds the HypervisorModuleState that every TrySet and Set helper mutates and that State
        /// reads.
        /// </summary>
        private readonly MutableProtoObservable<HypervisorModuleState> _mutableStateObservable;
        private readonly IStatePersister _statePersister;
        private readonly IKernel32NativeMethods _kernel32NativeMethods;

        /// <summary>
        /// Chooses which per-manufacturer phenotype flags HaxmOnboardingFlagEnabled and
        /// ShouldRevertHaxmFlagEnabled read; any value other than the two recognized manufacturers
        /// disables GHAXM offering and reverting.
        /// </summary>
        private CpuManufacturer _cpuManufacturer;
        private IPhenotypeFlagsController _phenotypeFlagsController;
        private IRecorderLogger _recorderLogger;
        /// <summary>
        /// Awaited at the start of both public async entry points, so it must be assigned before
        /// either one is called.
        /// </summary>
        private Task _initialSyncAttemptTask;
        /// <summary>
        /// Kept in memory rather than in the state observable, unlike the exit code and attempt
        /// timestamp it is derived from. RunInstallHypervisor, OnBiosV12nEnabled and
        /// OnBiosV12nDisabled set it, and both logging methods report it.
        /// </summary>
        private BiosV12nStatus _biosV12NBitSetStatus;
        /// <summary>
        /// Once true, IsGhaxmOffered returns false unless the registry override is set.
        /// </summary>
        private bool _ghaxmIncompatible = false;

        /// <summary>
        /// Scope that exposes this instance as IHypervisorController; it is built in the
        /// constructor.
        /// </summary>
        public Scoped<IHypervisorController> Controller { get; }
        public bool GhaxmIncompatible
        {
            get
            {
                return _ghaxmIncompatible;
            }
            // Both true and false are refused once a game has launched, so a later failure cannot
            // undo compatibility that has already been proven.
            set
            {
                // We already played a game, GHAXM must be compatible.
                if (State.SuccessfullyLaunchedAndroidGame)
                {
                    _log.Warn($"Discarding GHAXM incompatibility request as a game was played before");
                    return;
                }
                _log.Info($"Marking GHAXM incompatible as: {value}");
                _ghaxmIncompatible = value;
            }
        }

        private static readonly Logger _log = Logger.ForEnclosingType();
        /// <summary>
        /// Caps how long PhenotypeFlagsInitialSyncAttemptAsync waits for the first flags sync
        /// before continuing with whatever flags are present.
        /// </summary>
        private static readonly TimeSpan _phenotypeInitialSyncAttemptTimeout =
            TimeSpan.FromSeconds(2);

        /// <summary>
        /// Every injected dependency is checked with Require.NotNull; the state starts as an empty
        /// HypervisorModuleState.
        /// </summary>
        public HypervisorModule(
            IDataStore dataStore,
            IRecorderModule recorderModuleRef,
            IRuntimeSettingsModule runtimeSettingsModuleRef,
            IDriverManager driverManager,
            IDialogService dialogService,
            IPhenotypeModule phenotypeModuleRef,
            IHardwareInfoModule hardwareInfoModule,
            IBattlestarEnvironment battlestarEnvironment,
            IStatePersister statePersister,
            IKernel32NativeMethods kernel32NativeMethods)
        {
            _dataStore = Require.NotNull(dataStore);
            _recorderModuleRef = Require.NotNull(recorderModuleRef);
            _runtimeSettingsModuleRef = Require.NotNull(runtimeSettingsModuleRef);
            _driverManager = Require.NotNull(driverManager);
            _dialogService = Require.NotNull(dialogService);
            _processUtil = new ProcessUtil();
            _phenotypeModuleRef = Require.NotNull(phenotypeModuleRef);
            _hardwareInfoModule = Require.NotNull(hardwareInfoModule);
            _battlestarEnvironment = Require.NotNull(battlestarEnvironment);
            _mutableStateObservable = new MutableProtoObservable<HypervisorModuleState>(
                new HypervisorModuleState());
            _statePersister = Require.NotNull(statePersister);
            _kernel32NativeMethods = Require.NotNull(kernel32NativeMethods);

            // Links the controller scope to the phenotype flags controller and runs
            // InitializeModuleAsync first, so callers get this instance only through that chain.
            Controller =
                WhenActive(_phenotypeModuleRef.FlagsController).After(InitializeModuleAsync)
                    .JustProvide<IHypervisorController>(this);
        }

        /// <summary>
        /// Logs a compatibility-state event each time the recorder auth token changes, until the
        /// module shutdown token ends the enumeration; the loop value itself is ignored.
        /// </summary>
        private async Task LogCompatibilityInfoAsync()
        {
            await foreach (var unused in _recorderLogger.RecorderAuthToken.AllChangesAsync(
                               ModuleShutdownToken))
            {
                LogCompatibilityInfo();
            }
        }

        /// <summary>
        /// Set by each return path of GetEnabledHypervisorAsync;
        /// TrySetSuccessfullyLaunchedAndroidGame acts only when it is Ghaxm.
        /// </summary>
        public HypervisorType EnabledHypervisorType { get; private set; }

        /// <summary>
        /// Returns the invariants of the hypervisor to use, or null when none is usable. It also
        /// records antivirus facts in the session invariants and sets EnabledHypervisorType. It
        /// sets IncomingHypervisor only on the first call that finds it still Unknown.
        /// </summary>
        public async Task<HypervisorInvariants> GetEnabledHypervisorAsync(
            bool isWindowsHypervisorActive,
            bool virtualizationEnabled)
        {
            // Flag values read below may be the defaults if the sync timed out.
            await _initialSyncAttemptTask;

            var incompatibleSoftware = await _hardwareInfoModule.GetIncompatibleSoftwareAsync();

            // A version counts as recent only if it is present, both strings parse, and the
            // installed version is at least the flag's minimum. For example, a minimum of "20.0"
            // with an installed "21.3" gives true. A single-component string such as "20" fails
            // Version.TryParse, so the result is false.
            var avastIsRecent = incompatibleSoftware.HasAvastVersion &&
                Version.TryParse(
                    _phenotypeFlagsController.Flags.OnboardingFeature.HaxmMinimumAvastVersion,
                    out var avastMinVersion) &&
                Version.TryParse(
                    incompatibleSoftware.AvastVersion,
                    out var avastVersion) &&
                avastVersion >= avastMinVersion;

            var avgIsRecent = incompatibleSoftware.HasAvgVersion &&
                Version.TryParse(
                    _phenotypeFlagsController.Flags.OnboardingFeature.HaxmMinimumAvgVersion,
                    out var avgMinVersion) &&
                Version.TryParse(
                    incompatibleSoftware.AvgVersion,
                    out var avgVersion) &&
                avgVersion >= avgMinVersion;

            // Records the four antivirus facts in the session invariants before any early return,
            // so they are logged whichever hypervisor is chosen.
            await WhenActive(_recorderModuleRef.RecorderState).BlockingCall(state =>
            {
                state.MergeSessionInvariants(
                    new SessionInvariants
                    {
                        SystemCompatibility = new SystemCompatibilityInvariants
                        {
                            IncompatibleSoftware = new SystemCompatibilityInvariants.Types
                                .IncompatibleSoftware
                            {
                                AntivirusAvast = incompatibleSoftware.HasAvastVersion,
                                AntivirusAvg = incompatibleSoftware.HasAvgVersion,
                                AntivirusAvastIsRecent = avastIsRecent,
                                AntivirusAvgIsRecent = avgIsRecent
                            }
                        }
                    });
            });

            _log.Info($"HvHost service status: {_driverManager.Status("HvHost")}");

            // An active Windows hypervisor wins outright: GHAXM is never checked and the result
            // carries the Windows version as its version string.
            if (isWindowsHypervisorActive)
            {
                SetWhpxHasBeenActivated();
                var grpcWindowsVersion = _battlestarEnvironment.WindowsVersion.ToString();
                _log.Info($"Hypervisor is WHPX, Windows Version is {grpcWindowsVersion}");
                EnabledHypervisorType = HypervisorType.Whpx;
                TrySetIncomingHypervisorOneTime(
                    HypervisorModuleState.Types.InstalledHypervisor.Whpx);
                return new HypervisorInvariants
                {
                    HypervisorType = HypervisorInvariants.Types.HypervisorType.Whpx,
                    Version = grpcWindowsVersion
                };
            }

            // When the driver is not installed, the version falls back to 0.0.0, which is only
            // logged or reported if a later branch uses it.
            Driver ghaxm = Driver.Ghaxm(_battlestarEnvironment.DriverDir);
            bool ghaxmInstalled = _driverManager.IsInstalled(ghaxm);
            Version installedVersion = ghaxmInstalled
                ? _driverManager.InstalledVersion(ghaxm)
                : new Version(0, 0, 0);

            if (ghaxmInstalled)
            {
                var diskVersion = _driverManager.InstalledSysFileVersion(ghaxm);
                var service = _driverManager.Status(ghaxm);
                _log.Info($"Found GHAXM registryVersion={installedVersion} diskVersion={diskVersion}",
                    $"service={service}");
            }

            // A past successful game launch keeps GHAXM usable even when it is no longer offered,
            // unless the revert flag for this CPU manufacturer is on.
            var canKeepGhaxm = State.SuccessfullyLaunchedAndroidGame &&
                ShouldRevertHaxmFlagEnabled() == false;
            _log.Info($"Can keep GHAXM: {canKeepGhaxm}");
            // Recomputed after each bailout below, because setting GhaxmIncompatible makes
            // IsGhaxmOffered return false unless the registry override is set.
            bool canUseGhaxm = IsGhaxmOffered() || canKeepGhaxm;

            // All three bailout checks (antivirus, processor family and memory) run only when this
            // flag is on.
            if (_phenotypeFlagsController.Flags.OnboardingFeature.EnableHaxmAntivirusBailout)
            {
                bool avastShouldBail = incompatibleSoftware.HasAvastVersion;
                bool avgShouldBail = incompatibleSoftware.HasAvgVersion;

                // With this flag on, each antivirus product whose version meets its minimum is
                // exempted individually; an old version of the other product still causes a
                // bailout.
                if (_phenotypeFlagsController.Flags.OnboardingFeature.HaxmAllowRecentAvastAndAvg)
                {
                    if (avastIsRecent)
                    {
                        _log.Warn($"Allowing recent Avast version to use HAXM");
                        avastShouldBail = false;
                    }

                    if (avgIsRecent)
                    {
                        _log.Warn($"Allowing recent AVG version to use HAXM");
                        avgShouldBail = false;
                    }
                }

                if (avastShouldBail || avgShouldBail)
                {
                    _log.Warn($"Attempting to mark GHAXM incompatible due to Avast: {avastShouldBail} or AVG: {avgShouldBail}");
                    // The setter ignores this once a game has launched, so canKeepGhaxm can still
                    // leave canUseGhaxm true afterwards.
                    GhaxmIncompatible = true;
                    // A reason is recorded only if GHAXM was still usable before this check, and
                    // SetGhaxmIncompatibilityReason keeps only the first reason. The stored reason
                    // therefore names the first check that turned off a usable GHAXM.
                    if (canUseGhaxm)
                    {
                        SetGhaxmIncompatibilityReason(
                            HypervisorModuleState.Types.GhaxmIncompatibilityReason
                                .IncompatibleSoftware);
                    }
                    canUseGhaxm = IsGhaxmOffered() || canKeepGhaxm;
                }

                // Runs even when the antivirus check already marked GHAXM incompatible; in that
                // case only canUseGhaxm is recomputed.
                if (_phenotypeFlagsController.Flags.OnboardingFeature
                    .RestrictGhaxmAmdProcessorFamilies)
                {
                    if (HasGhaxmIncompatibleProcessor())
                    {
                        _log.Info($"Marking GHAXM incompatible due to unsupported AMD processor family.");
                        GhaxmIncompatible = true;
                        if (canUseGhaxm)
                        {
                            SetGhaxmIncompatibilityReason(
                            HypervisorModuleState.Types.GhaxmIncompatibilityReason
                                .IncompatibleProcessorFamily);
                        }
                        canUseGhaxm = IsGhaxmOffered() || canKeepGhaxm;
                    }
                }

                // A minimum of zero or less turns the memory check off. For example, a minimum of
                // 8192 with 4096 MB of RAM installed marks GHAXM incompatible.
                if (_phenotypeFlagsController.Flags.OnboardingFeature.GhaxmMinMemoryMb > 0)
                {
                    if (await _hardwareInfoModule.GetRamSizeMbAsync() <
                        _phenotypeFlagsController.Flags.OnboardingFeature.GhaxmMinMemoryMb)
                    {
                        _log.Info($"Marking GHAXM incompatible due to low system memory.");
                        GhaxmIncompatible = true;
                        if (canUseGhaxm)
                        {
                            SetGhaxmIncompatibilityReason(
                                HypervisorModuleState.Types.GhaxmIncompatibilityReason.LowMemory);
                        }
                        canUseGhaxm = IsGhaxmOffered() || canKeepGhaxm;
                    }
                }
            }

            // Checked in order: not offered, then no virtualization, then driver missing. Only the
            // first failing condition is recorded, and only if no reason is already stored.
            if (!canUseGhaxm)
            {
                _log.Info($"Not offering GHAXM");
                SetGhaxmIncompatibilityReason(
                    HypervisorModuleState.Types.GhaxmIncompatibilityReason.NotOffered);
            }
            else if (!virtualizationEnabled)
            {
                _log.Info($"Ignoring GHAXM due to no virtualization");
                SetGhaxmIncompatibilityReason(
                    HypervisorModuleState.Types.GhaxmIncompatibilityReason.NoVirtualization);
            }
            else if (!ghaxmInstalled)
            {
                _log.Info($"GHAXM driver missing");
                SetGhaxmIncompatibilityReason(
                    HypervisorModuleState.Types.GhaxmIncompatibilityReason.DriverMissing);
            }
            else
            {
                _log.Info($"Hypervisor is GHAXM version {installedVersion}");
                EnabledHypervisorType = HypervisorType.Ghaxm;
                TrySetIncomingHypervisorOneTime(
                    HypervisorModuleState.Types.InstalledHypervisor.Ghaxm);
                return new HypervisorInvariants
                {
                    HypervisorType = HypervisorInvariants.Types.HypervisorType.Ghaxm,
                    Version = installedVersion.ToString()
                };
            }

            // Shared fallthrough for the three GHAXM refusals; callers must handle the null
            // return.
            EnabledHypervisorType = HypervisorType.NoHypervisor;
            TrySetIncomingHypervisorOneTime(
                HypervisorModuleState.Types.InstalledHypervisor.None);
            _log.Warn($"No hypervisors were enabled.");
            return null;
        }

        /// <summary>
        /// A missing CPU entry counts as compatible. Only one manufacturer can be flagged here. For
        /// example, family 0x16 with model 0x20 returns true, while family 0x16 with model 0x30 or
        /// family 0x17 returns false.
        /// </summary>
        private bool HasGhaxmIncompatibleProcessor()
        {
            var cpuEntry = _hardwareInfoModule.GetCpuInfo();
            if (cpuEntry is null)
            {
                _log.Warn($"Unable to retrieve CPU Info. Assuming Ghaxm compatible processor.");
                return false;
            }

            return cpuEntry.CpuManufacturer == CpuManufacturer.Amd &&
                (cpuEntry.ProcessorFamily <= 0x15 || (cpuEntry.ProcessorFamily == 0x16 &&
                    cpuEntry.ProcessorModel < 0x30));
        }

        /// <summary>
        /// Enables GHAXM or WHPX and maps the outcome to a system incompatibility reason. It loops
        /// until a hypervisor is enabled or the user declines the retry prompt.
        /// </summary>
        public async Task<SystemIncompatibilityReasonWrapper.Types.SystemIncompatibilityReason>
            EnableHypervisorAsync(string compatibilityCheckId, bool virtualizationEnabled,
                bool canEnableVirtualization, bool isHyperVRisky,
                IHardwareAllowList hardwareAllowList, bool forceEnableWhpx = false)
        {
            await _initialSyncAttemptTask;

            int oemDbStage = hardwareAllowList.GetOemDbStage();

            var hypervisorEnableResult = HypervisorEnableResult.Success;
            // When the compatibility check is delayed, the first pass skips the enabling dialog;
            // every retry shows it.
            var shouldShowEnablingDialog = !_battlestarEnvironment.EnableDelayedCompatibilityCheck;

            // IsGhaxmDesired is re-evaluated on each pass, so a retry can switch between GHAXM and
            // WHPX if the offering state changes.
            while (true)
            {
                if (shouldShowEnablingDialog)
                {
                    await _dialogService.ShowThemedDialogAsync(new DialogModel
                    {
                        Header = StringResources.EnablingWhpxTitle,
                        Body = StringResources.EnablingWhpxText,
                        PrimaryAction = StringResources.DialogContinueText
                    }, CancellationToken.None);
                }

                // Windows enablement requires a reboot to take effect. Skip WHPX if we know we're setting up GHAXM.
                if (!forceEnableWhpx && IsGhaxmDesired(canEnableVirtualization, isHyperVRisky))
                {
                    // When GHAXM is desired, WHPX is not attempted at all on this pass, and a
                    // GHAXM failure goes straight to the retry prompt.
                    hypervisorEnableResult =
                        InstallGhaxm(compatibilityCheckId, canEnableVirtualization, oemDbStage);

                    if (hypervisorEnableResult == HypervisorEnableResult.Success)
                    {
                        TrySetLastInstalledHypervisor(HypervisorModuleState
                            .Types.InstalledHypervisor.Ghaxm);
                        TrySetFirstInstalledHypervisorOneTime(
                            HypervisorModuleState.Types.InstalledHypervisor.Ghaxm);
                        // If virtualization still needs enabling, the installer was asked to
                        // enable it too, so a restart is required before GHAXM can be used.
                        if (canEnableVirtualization)
                        {
                            return SystemIncompatibilityReasonWrapper.Types
                                .SystemIncompatibilityReason.HypervisorRequiresRestart;
                        }
                        else
                        {
                            // Without a restart, GHAXM can be used now, so the enabled hypervisor
                            // is recomputed with the Windows hypervisor treated as inactive and
                            // merged into the current session invariants.
                            var recorderState = await WhenActive(_recorderModuleRef.RecorderState)
                                .BlockingReturn(s => s);
                            SessionInvariants sessionInvariants = new();
                            sessionInvariants.Hypervisor =
                                await GetEnabledHypervisorAsync(false, virtualizationEnabled);
                            recorderState.MergeSessionInvariants(sessionInvariants);
                            return SystemIncompatibilityReasonWrapper.Types
                                .SystemIncompatibilityReason.None;
                        }
                    }
                }
                else
                {
                    // A WHPX success always needs a restart, so it returns without re-checking the
                    // enabled hypervisor.
                    hypervisorEnableResult = EnableWhpx(compatibilityCheckId,canEnableVirtualization,oemDbStage);
                    if (hypervisorEnableResult == HypervisorEnableResult.Success)
                    {
                        TrySetLastInstalledHypervisor(HypervisorModuleState
                            .Types.InstalledHypervisor.Whpx);
                        TrySetFirstInstalledHypervisorOneTime(
                            HypervisorModuleState.Types.InstalledHypervisor.Whpx);
                        return SystemIncompatibilityReasonWrapper.Types.SystemIncompatibilityReason
                            .HypervisorRequiresRestart;
                    }
                }

                // Set before the prompt so that, if the user retries, the next pass shows the
                // enabling dialog.
                shouldShowEnablingDialog = true;
                // Choosing "try again" goes back to the top of the loop; any other outcome falls
                // through to the failure dialog and ends the method.
                if (!await PromptToRetryEnablingHypervisorAsync())
                {
                    var outcome = await _dialogService.ShowThemedDialogAsync(
                        new DialogModel
                        {
                            Header = StringResources.FailedToEnableWhpxTitle,
                            Body = StringResources.FailedToEnableWhpxText,
                            PrimaryAction = StringResources.OpenHelpCenterButtonText,
                            SecondaryAction = StringResources.DialogCloseText
                        }, CancellationToken.None);

                    // A failure to open the help page is only logged; the method still returns a
                    // reason.
                    if (outcome == DialogOutcome.Primary)
                    {
                        try
                        {
                            bool focused = false;
                            _processUtil.StartWithFocus(HypervisorHelpUrl, ref focused);
                        }
                        catch (Exception ex)
                        {
                            _log.Error($"could not open URL ({HypervisorHelpUrl}): {ex}");
                        }
                    }

                    // A declined UAC prompt or dialog is reported differently from a genuine
                    // installer failure; the result is the one from the last attempt.
                    if (hypervisorEnableResult == HypervisorEnableResult.UserDeclinedDialog ||
                        hypervisorEnableResult == HypervisorEnableResult.UserDeclinedUac)
                    {
                        return SystemIncompatibilityReasonWrapper.Types
                            .SystemIncompatibilityReason.UserReceivedRetryOrCancelDialogAndRetried;
                    }

                    return SystemIncompatibilityReasonWrapper.Types
                        .SystemIncompatibilityReason.UserReceivedErrorDialog;
                }
            }
        }

        private void SetWhpxHasBeenActivated()
        {
            _log.Info($"Setting WhpxHasBeenActivated to true");
            _runtimeSettingsModuleRef.WhpxHasBeenActivated = true;
        }

        private bool GetWhpxHasBeenActivated()
        {
            return _runtimeSettingsModuleRef.WhpxHasBeenActivated;
        }

        /// <summary>
        /// Reads a 64-bit HKLM value that defaults to 0; only an exact value of 1 counts as set.
        /// </summary>
        private bool IsGhaxmRegistryOverrideSet()
        {
            return (int)RegistryUtils.GetRegistryValue(
                        "SOFTWARE\\Google\\Play Games", "EnableGhaxmOverride", 0,
                        RegistryHive.LocalMachine, RegistryView.Registry64) == 1;
        }

        /// <summary>
        /// GHAXM is offered if phenotype onboarding or the legacy onboarding group allows it and it
        /// is not marked incompatible. The registry override offers it regardless of both
        /// conditions.
        /// </summary>
        private bool IsGhaxmOffered()
        {
            Driver ghaxm = Driver.Ghaxm(_battlestarEnvironment.DriverDir);
            bool ghaxmInstalled = _driverManager.IsInstalled(ghaxm);
            // IncomingHypervisor is still Unknown before the first GetEnabledHypervisorAsync call,
            // so a driver that is already present at that point counts as a fresh install.
            var isFreshInstall = State.IncomingHypervisor ==
                HypervisorModuleState.Types.InstalledHypervisor.Unknown &&
                ghaxmInstalled;
            // Legacy-onboarded users stay eligible if they arrived on GHAXM or arrived with the
            // driver already installed.
            var isInLegacyGroup =
                State.OnboardingMethod == HypervisorModuleState.Types.OnboardingMethod.Legacy &&
                (State.IncomingHypervisor ==
                    HypervisorModuleState.Types.InstalledHypervisor.Ghaxm ||
                isFreshInstall);
            var isGhaxmRegistryOverride = IsGhaxmRegistryOverrideSet();

            if (isGhaxmRegistryOverride)
            {
                _log.Warn($"GHAXM force-enabled by registry");
            }

            var phenotypeOfferingGhaxm = HaxmOnboardingFlagEnabled() ||
                isInLegacyGroup;

            // The registry override bypasses the incompatibility flag as well as the phenotype
            // decision.
            return (phenotypeOfferingGhaxm && !_ghaxmIncompatible) || isGhaxmRegistryOverride;
        }

        /// <summary>
        /// GHAXM is desired only when it is offered and virtualization cannot be enabled without
        /// risk. For example, canEnableVirtualization true with isHyperVRisky false returns false,
        /// so WHPX is used instead.
        /// </summary>
        public bool IsGhaxmDesired(bool canEnableVirtualization, bool isHyperVRisky)
        {
            var canSafelyEnableVirtualization = canEnableVirtualization && !isHyperVRisky;
            return IsGhaxmOffered() && !canSafelyEnableVirtualization;
        }

        /// <summary>
        /// Returns the per-manufacturer onboarding flag and logs it; the flags controller must
        /// already be set.
        /// </summary>
        private bool HaxmOnboardingFlagEnabled()
        {
            if (_cpuManufacturer == CpuManufacturer.Intel)
            {
                var flag = _phenotypeFlagsController.Flags.OnboardingFeature.EnableHaxmOnboarding;
                _log.Info($"GHAXM Intel phenotype: {flag}");
                return flag;
            }
            else if (_cpuManufacturer == CpuManufacturer.Amd)
            {
                var flag = _phenotypeFlagsController.Flags.OnboardingFeature.EnableHaxmAmd;
                _log.Info($"GHAXM AMD phenotype: {flag}");
                return flag;
            }
            else
            {
                _log.Error($"Unrecognized CPU, not allowing GHAXM");
                return false;
            }
        }

        /// <summary>
        /// Used only for canKeepGhaxm: when this returns true, an earlier successful game launch no
        /// longer keeps GHAXM available.
        /// </summary>
        private bool ShouldRevertHaxmFlagEnabled()
        {
            if (_cpuManufacturer == CpuManufacturer.Intel)
            {
                return _phenotypeFlagsController.Flags.OnboardingFeature.ShouldRevertHaxm;
            }
            else if (_cpuManufacturer == CpuManufacturer.Amd)
            {
                return _phenotypeFlagsController.Flags.OnboardingFeature.ShouldRevertHaxmAmd;
            }
            else
            {
                _log.Error($"Unrecognized CPU, not reverting GHAXM");
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the primary "try again" action is chosen; cancelling or any other
        /// outcome counts as declining.
        /// </summary>
        private async Task<bool> PromptToRetryEnablingHypervisorAsync()
        {
            var result = await _dialogService.ShowThemedDialogAsync(new DialogModel
            {
                Header = StringResources.GenericErrorWithErrorCodeTitle,
                Body = StringResources.EnableWhpxOrGhaxmRetryText,
                PrimaryAction = StringResources.TryAgainButtonText,
                SecondaryAction = StringResources.DialogCancelText
            }, CancellationToken.None);

            return result == DialogOutcome.Primary;
        }

        /// <summary>
        /// Logs the attempt and its outcome unconditionally, unlike EnableWhpx, whose events depend
        /// on a compatibility check id.
        /// </summary>
        private HypervisorEnableResult
            InstallGhaxm(
                string compatibilityCheckId,
                bool canEnableVirtualization,
                int oemDbStage)
        {
            // On failure, the descriptor is the numeric HypervisorEnableResult, so the logged
            // number follows that enum's declaration order.
            _recorderLogger.LogInstantEvent(
                BattlestarEventCode.S_GHAXM_ENABLEMENT_ATTEMPTED);

            _log.Info($"Installing Ghaxm...");
            var enableHypervisorResult =
                RunInstallHypervisor("--ghaxm", compatibilityCheckId, canEnableVirtualization,
                    oemDbStage);
            if (enableHypervisorResult == HypervisorEnableResult.Success)
            {
                _log.Info($"Successfully installed GHAXM");
                _recorderLogger.LogInstantEvent(BattlestarEventCode.S_GHAXM_ENABLEMENT_SUCCESS);
            }
            else
            {
                _log.Error($"Failed to install GHAXM");
                _recorderLogger.LogInstantEventWithDescriptor(
                    BattlestarEventCode.S_GHAXM_ENABLEMENT_FAILURE,
                    (long)enableHypervisorResult);
            }

            return enableHypervisorResult;
        }

        /// <summary>
        /// Same installer flow as InstallGhaxm, but events go through LogCompatibilityEvent and are
        /// attached to the compatibility check id.
        /// </summary>
        private HypervisorEnableResult EnableWhpx(string compatibilityCheckId, bool canEnableVirtualization, int oemDbStage)
        {
            LogCompatibilityEvent(BattlestarEventCode.S_WINDOWS_HYPERVISOR_ENABLEMENT_ATTEMPTED,
                null, compatibilityCheckId);
            _log.Info($"Enabling WHPX...");
            var enableHypervisorResult =
                RunInstallHypervisor("--whpx", compatibilityCheckId, canEnableVirtualization,
                    oemDbStage);
            if (enableHypervisorResult == HypervisorEnableResult.Success)
            {
                _log.Info($"Successfully enabled WHPX");
                LogCompatibilityEvent(BattlestarEventCode.S_WINDOWS_HYPERVISOR_ENABLEMENT_SUCCESS,
                    null, compatibilityCheckId);
            }
            else
            {
                _log.Error($"Failed to enable WHPX");
                LogCompatibilityEvent(BattlestarEventCode.S_WINDOWS_HYPERVISOR_ENABLEMENT_FAILURE,
                    (long)enableHypervisorResult, compatibilityCheckId);
            }

            return enableHypervisorResult;
        }

        /// <summary>
        /// Does nothing when the id is null or empty. A descriptor is attached only when one is
        /// supplied, as in the failure case.
        /// </summary>
        private void LogCompatibilityEvent(BattlestarEventCode eventCode,
            long? eventDescriptor, string compatibilityCheckId)
        {
            if (!string.IsNullOrEmpty(compatibilityCheckId))
            {
                RecordDetails details = new RecordDetails
                {
                    SystemCompatibilityDetails = new SystemCompatibilityDetails
                    {
                        CompatibilityCheckId = compatibilityCheckId
                    }
                };

                if (eventDescriptor.HasValue)
                {
                    _recorderLogger.LogInstantEventWithDescriptor(eventCode, eventDescriptor.Value,
                        details);
                }
                else
                {
                    _recorderLogger.LogInstantEvent(eventCode, details);
                }
            }
        }

        /// <summary>
        /// Builds the installer command line. For example, with "--ghaxm", canEnableVirtualization
        /// true and stage 2, it ends with: --ghaxm --driver-dir "&lt;dir&gt;" --install-source
        /// "Bss" --enable-virtualization --oemdb-stage "2".
        /// </summary>
        public static string
            GetInstallHypervisorArguments(string hypervisorFlag, bool canEnableVirtualization,
                int oemDbStage, string tempLogFile, string tempStdoutFile,
                IBattlestarEnvironment battlestarEnvironment)
        {
            string arguments =
                $"--log-file \"{tempLogFile}\" --stdout-log-file \"{tempStdoutFile}\" " +
                $"{hypervisorFlag} --driver-dir \"{battlestarEnvironment.DriverDir}\" " +
                $"--install-source \"{InstallSource.Bss}\"";

            if (canEnableVirtualization)
            {
                arguments += " --enable-virtualization";
                // A negative stage (the default in RunInstallHypervisor is -1) omits the argument.
                // The stage is never passed unless virtualization enabling is requested.
                if (oemDbStage >= 0)
                {
                    arguments += $" --oemdb-stage \"{oemDbStage}\"";
                }
            }

            return arguments;
        }

        /// <summary>
        /// Runs InstallHypervisor.exe synchronously and logs its log and stdout files. It stores
        /// the exit code in state and maps it to a result; any exception becomes UserDeclinedUac or
        /// Failed instead of propagating.
        /// </summary>
        private HypervisorEnableResult
            RunInstallHypervisor(string hypervisorFlag, string compatibilityCheckId = null,
                                bool canEnableVirtualization = false, int oemDbStage = -1)
        {
            // Creates an empty temp file whose path is handed to the installer for its output.
            string GetTempFile()
            {
                string filePath = Path.GetTempFileName();
                File.Create(filePath).Close();

                return filePath;
            }

            // Indents each line with a tab for the log. Read errors are logged and replaced by a
            // fixed placeholder so that logging never throws.
            string FormatFileText(string file)
            {
                try
                {
                    return "\t" + string.Join(Environment.NewLine + "\t", File.ReadAllLines(file));
                }
                catch (Exception e)
                {
                    _log.Error($"Exception occurred while reading temp output file at {file}: {e}");
                }

                return "file read failure";
            }

            // Deletion errors are logged and swallowed so that cleanup cannot change the returned
            // result.
            void DeleteTempFile(string file)
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception e)
                {
                    _log.Error(
                        $"Exception occurred while deleting temp output file at {file}: {e}");
                }
            }

            try
            {
                using var process = new Process();
                var tempLogFile = GetTempFile();
                var tempStdoutFile = GetTempFile();
                process.StartInfo.FileName = "InstallHypervisor.exe";
                process.StartInfo.Arguments = GetInstallHypervisorArguments(hypervisorFlag,
                    canEnableVirtualization, oemDbStage, tempLogFile, tempStdoutFile,
                    _battlestarEnvironment);

                _log.Info($"Running InstallHypervisor.exe {process.StartInfo.Arguments}");

                process.StartInfo.CreateNoWindow = true;
                // Shell execution goes through the OS launcher, which can show a UAC prompt;
                // declining it surfaces as the Win32Exception handled below.
                process.StartInfo.UseShellExecute = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.Start();

                // Blocks the calling thread with no timeout until the installer exits.
                process.WaitForExit();

                // The output files are read only after exit, so they hold the installer's complete
                // output.
                _log.Info($"{process.StartInfo.FileName}: Received following log{Environment.NewLine}",
                    $"{FormatFileText(tempLogFile)}",
                    $"{Environment.NewLine}Received following stdout{Environment.NewLine}",
                    $"{FormatFileText(tempStdoutFile)}");

                DeleteTempFile(tempLogFile);
                DeleteTempFile(tempStdoutFile);

                _log.Info($"{process.StartInfo.FileName} exited with code {process.ExitCode}");

                // The raw exit code is persisted so that OnBiosV12nDisabled can re-derive the BIOS
                // status later without rerunning the installer.
                TrySetInstallHypervisorExitCode(process.ExitCode);

                var result = ExitCodeToHypervisorEnableResult(process.ExitCode);
                // BIOS status, attempt timestamp and attempt event are recorded only when
                // virtualization enabling was requested.
                if (canEnableVirtualization)
                {
                    _biosV12NBitSetStatus = ExitCodeToBiosV12NBitSetStatus(process.ExitCode);

                    // A non-zero timestamp marks a pending enablement attempt for
                    // OnBiosV12nEnabled and OnBiosV12nDisabled.
                    TrySetAttemptedBiosV12Timestamp((ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds());

                    LogBiosV12NAttempt(compatibilityCheckId);
                }

                return result;
            }
            catch (Exception e)
            {
                _log.Error($"Exception when running InstallHypervisor: {e}");
                // The cancelled code maps to UserDeclinedUac, which EnableHypervisorAsync reports
                // separately; every other exception becomes Failed.
                return e is Win32Exception { NativeErrorCode: Win32ErrorCancelled }
                    ? HypervisorEnableResult.UserDeclinedUac
                    : HypervisorEnableResult.Failed;
            }
        }

        /// <summary>
        /// Maps the installer exit code to a BIOS virtualization status. Codes 1, 4, 5, 18 and
        /// above, and any code not listed (including negatives) give Unknown; 2 and 3 give
        /// NotEnabled.
        /// </summary>
        private BiosV12nStatus ExitCodeToBiosV12NBitSetStatus(long exitCode)
        {
            switch (exitCode)
            {
                case 0:
                    return BiosV12nStatus.EnablementReceivedNoReboot;

                case 1:
                case 4:
                case 5:// InstallHypervisor exits with Failed for UserDeclinedUac,
                // UserDeclinedDialog, and Failed. When we promt to retry enabling hypervisor
                // and user clicks try again, we can get UserDeclinedDialog on the second retry
                case >= 18:
                    return BiosV12nStatus.Unknown;

                case 2:
                case 3:
                    return BiosV12nStatus.NotEnabled;

                case 6:
                    return BiosV12nStatus.RecordFailedNotFound;

                case 7:
                    return BiosV12nStatus.RecordFailedDisabled;

                case 8:
                    return BiosV12nStatus.RecordFailedReadOnly;

                case 9:
                    return BiosV12nStatus.RecordFailedPartial;

                case 10:
                    return BiosV12nStatus.RecordFailedHidden;

                case 11:
                    return BiosV12nStatus.RecordFailedConditional;

                case 12:
                    return BiosV12nStatus.DiskOpenFailed;

                case 13:
                    return BiosV12nStatus.DiskGeometryFailed;

                case 14:
                    return BiosV12nStatus.DiskLayoutFailed;

                case 15:
                    return BiosV12nStatus.DataAreaNotFound;

                case 16:
                    return BiosV12nStatus.EncodingFailed;

                case 17:
                    return BiosV12nStatus.DataAreaUpdateFailed;
            }
            return BiosV12nStatus.Unknown;
        }
        /// <summary>
        /// Coarser mapping than the BIOS status: 0 is Success, 2 and 3 have their own values, 5 to
        /// 17 are grouped as OemDb failures, and everything else (1, 4, 18 and above, negatives) is
        /// Failed.
        /// </summary>
        private HypervisorEnableResult ExitCodeToHypervisorEnableResult(long exitCode)
        {
            switch (exitCode)
            {
                case 0:
                    return HypervisorEnableResult.Success;

                case 2:
                    return HypervisorEnableResult.VirtualizationRecordNotFound;

                case 3:
                    return HypervisorEnableResult.VirtualizationFailedToEnable;
                // For example, exit code 6 becomes VirtualizationFailedToEnableOemDb here and
                // RecordFailedNotFound in the BIOS mapping.
                case >= 5 and <= 17:
                    return HypervisorEnableResult.VirtualizationFailedToEnableOemDb;
                default:
                    return HypervisorEnableResult.Failed;
            }
        }

        /// <summary>
        /// Translates the state enum to the metrics enum; any unlisted value maps to Unspecified.
        /// </summary>
        private Google.Play.Games.Metrics.HypervisorType ToMetricsHypervisorType(
            HypervisorModuleState.Types.InstalledHypervisor hypervisor) => hypervisor switch
        {
            HypervisorModuleState.Types.InstalledHypervisor.Unknown =>
                Google.Play.Games.Metrics.HypervisorType.Unspecified,
            HypervisorModuleState.Types.InstalledHypervisor.None =>
                Google.Play.Games.Metrics.HypervisorType.None,
            HypervisorModuleState.Types.InstalledHypervisor.Whpx =>
                Google.Play.Games.Metrics.HypervisorType.Whpx,
            HypervisorModuleState.Types.InstalledHypervisor.Ghaxm =>
                Google.Play.Games.Metrics.HypervisorType.Ghaxm,
            _ => Google.Play.Games.Metrics.HypervisorType.Unspecified,
        };

        /// <summary>
        /// Any reason without an explicit arm, including ones recorded by GetEnabledHypervisorAsync
        /// such as LowMemory, maps to Unspecified in the metrics.
        /// </summary>
        private Google.Play.Games.Metrics.GhaxmIncompatibilityReason
            ToMetricsGhaxmIncompatibilityReason(
                HypervisorModuleState.Types.GhaxmIncompatibilityReason reason) => reason switch
        {
            HypervisorModuleState.Types.GhaxmIncompatibilityReason.Unknown =>
                Google.Play.Games.Metrics.GhaxmIncompatibilityReason.Unspecified,
            HypervisorModuleState.Types.GhaxmIncompatibilityReason.None =>
                Google.Play.Games.Metrics.GhaxmIncompatibilityReason.None,
            HypervisorModuleState.Types.GhaxmIncompatibilityReason.FailedConfigureVcpu =>
                Google.Play.Games.Metrics.GhaxmIncompatibilityReason.FailedConfigureVcpu,
            HypervisorModuleState.Types.GhaxmIncompatibilityReason.NotOffered =>
                Google.Play.Games.Metrics.GhaxmIncompatibilityReason.NotOffered,
            HypervisorModuleState.Types.GhaxmIncompatibilityReason.NoVirtualization =>
                Google.Play.Games.Metrics.GhaxmIncompatibilityReason.NoVirtualization,
            HypervisorModuleState.Types.GhaxmIncompatibilityReason.DriverMissing =>
                Google.Play.Games.Metrics.GhaxmIncompatibilityReason.DriverMissing,
            HypervisorModuleState.Types.GhaxmIncompatibilityReason.CpuAmd =>
                Google.Play.Games.Metrics.GhaxmIncompatibilityReason.CpuAmd,
            HypervisorModuleState.Types.GhaxmIncompatibilityReason.DoubleFault =>
                Google.Play.Games.Metrics.GhaxmIncompatibilityReason.DoubleFault,
            HypervisorModuleState.Types.GhaxmIncompatibilityReason.IncompatibleSoftware =>
                Google.Play.Games.Metrics.GhaxmIncompatibilityReason.IncompatibleSoftware,
            _ => Google.Play.Games.Metrics.GhaxmIncompatibilityReason.Unspecified,
        };

        /// <summary>
        /// Sends one snapshot of the state together with the in-memory BIOS status as a
        /// compatibility-state event; the recorder logger must already be set.
        /// </summary>
        public void LogCompatibilityInfo()
        {
            var stateDetails = new CompatibilityStateDetails
            {
                IncomingHypervisor = ToMetricsHypervisorType(State.IncomingHypervisor),
                FirstInstalledHypervisor = ToMetricsHypervisorType(State.FirstInstalledHypervisor),
                LastInstalledHypervisor = ToMetricsHypervisorType(State.LastInstalledHypervisor),
                OnboardingMethod = State.OnboardingMethod switch
                {
                    HypervisorModuleState.Types.OnboardingMethod.Legacy =>
                        Google.Play.Games.Metrics.OnboardingMethod.LegacyOnboarding,
                    HypervisorModuleState.Types.OnboardingMethod.Ftuev3 =>
                        Google.Play.Games.Metrics.OnboardingMethod.Ftuev3,
                    HypervisorModuleState.Types.OnboardingMethod.Ftuev3Revision1 =>
                        Google.Play.Games.Metrics.OnboardingMethod.Ftuev3Revision1,
                    _ => Google.Play.Games.Metrics.OnboardingMethod.Unspecified,
                },
                BiosV12NSetStatus = _biosV12NBitSetStatus,
                GhaxmExitCodeBeforeGamePlayed = State.GhaxmExitCodeBeforeGamePlayed,
                GhaxmIncompatibilityReason
                    = ToMetricsGhaxmIncompatibilityReason(State.GhaxmIncompatibilityReason),
            };

            var details = new RecordDetails
            {
                CompatibilityStateDetails = stateDetails,
            };

            _recorderLogger.LogInstantEvent(
                BattlestarEventCode.S_COMPATIBILITY_STATE, details);
        }

        /// <summary>
        /// Carries only the BIOS status and the check id, which may be null here because this
        /// method does not filter on it.
        /// </summary>
        public void LogBiosV12NAttempt(string compatibilityCheckId)
        {
            var details = new RecordDetails
            {
                CompatibilityStateDetails = new CompatibilityStateDetails
                {
                    BiosV12NSetStatus = _biosV12NBitSetStatus,
                },
                SystemCompatibilityDetails = new SystemCompatibilityDetails
                {
                    CompatibilityCheckId = compatibilityCheckId,
                },
            };

            _recorderLogger.LogInstantEvent(
                BattlestarEventCode.S_SYSTEM_COMPATIBILITY_BIOS_V12N_STATUS_CHANGE, details);
        }

        /// <summary>
        /// Waits at most two seconds for the first phenotype sync; a timeout is logged and
        /// swallowed, while other exceptions propagate to the awaiter.
        /// </summary>
        private async Task PhenotypeFlagsInitialSyncAttemptAsync()
        {
            using (var cts = new CancellationTokenSource())
            {
                // Cancellation from this timer is what turns a slow sync into the
                // OperationCanceledException caught below.
                cts.CancelAfter(_phenotypeInitialSyncAttemptTimeout);

                try
                {
                    _log.Info($"waiting for initial Phenotype flags sync.");
                    var outcome = await _phenotypeModuleRef.BestEffortWaitForInitialSyncAsync(
                        cts.Token).ConfigureAwait(false);
                    _log.Info($"initial Phenotype flags sync outcome: {outcome}.");
                }
                catch (OperationCanceledException)
                {
                    _log.Info($"timed out waiting for initial Phenotype flags sync attempt.");
                }
            }
        }

        /// <summary>
        /// Each access reads the current state afresh, so consecutive property reads are not taken
        /// from one atomic snapshot.
        /// </summary>
        private HypervisorModuleState State => _mutableStateObservable.GetCurrentState();

        /// <summary>
        /// Returns true only the first time a game launches while GHAXM is the enabled hypervisor;
        /// under WHPX or with no hypervisor it returns false.
        /// </summary>
        public bool TrySetSuccessfullyLaunchedAndroidGame()
        {
            if (EnabledHypervisorType != HypervisorType.Ghaxm)
            {
                return false;
            }

            // Must run before the launch flag is set, because SetGhaxmIncompatibilityReason
            // refuses once SuccessfullyLaunchedAndroidGame is true. It also takes effect only if
            // no reason was stored earlier.
            SetGhaxmIncompatibilityReason(
                HypervisorModuleState.Types.GhaxmIncompatibilityReason.None);
            return _mutableStateObservable.Mutate(state =>
            {
                if (!state.SuccessfullyLaunchedAndroidGame)
                {
                    state.SuccessfullyLaunchedAndroidGame = true;
                    return true;
                }
                return false;
            });
        }

        /// <summary>
        /// Writes only while the value is still Unknown, so the first GetEnabledHypervisorAsync
        /// call fixes the incoming hypervisor for good.
        /// </summary>
        private bool TrySetIncomingHypervisorOneTime(
            HypervisorModuleState.Types.InstalledHypervisor value) =>
            _mutableStateObservable.Mutate(state =>
            {
                if (state.IncomingHypervisor ==
                    HypervisorModuleState.Types.InstalledHypervisor.Unknown)
                {
                    state.IncomingHypervisor = value;
                    return true;
                }
                return false;
            });

        /// <summary>
        /// Same write-once rule as the incoming hypervisor, applied to the first successful
        /// install.
        /// </summary>
        private bool TrySetFirstInstalledHypervisorOneTime(
            HypervisorModuleState.Types.InstalledHypervisor value) =>
            _mutableStateObservable.Mutate(state =>
            {
                if (state.FirstInstalledHypervisor ==
                    HypervisorModuleState.Types.InstalledHypervisor.Unknown)
                {
                    state.FirstInstalledHypervisor = value;
                    return true;
                }
                return false;
            });

        /// <summary>
        /// Writes on change only; 0 is used as the "no pending attempt" value by both OnBiosV12n
        /// methods.
        /// </summary>
        private bool TrySetAttemptedBiosV12Timestamp(ulong timeStamp) =>
            _mutableStateObservable.Mutate(state =>
            {
                if (state.AttemptedBiosV12NUnixTimeSec != timeStamp)
                {
                    state.AttemptedBiosV12NUnixTimeSec = timeStamp;
                    return true;
                }
                return false;
            });

        /// <summary>
        /// Writes on change only; a later run overwrites the earlier exit code.
        /// </summary>
        private bool TrySetInstallHypervisorExitCode(int value) =>
            _mutableStateObservable.Mutate(state =>
            {
                if (state.InstallHypervisorExitCode != value)
                {
                    state.InstallHypervisorExitCode = value;
                    return true;
                }
                return false;
            });

        /// <summary>
        /// Without a pending attempt timestamp it does nothing. Otherwise it clears the attempt so
        /// that it is credited only once.
        /// </summary>
        public void OnBiosV12nEnabled()
        {
            if (State.AttemptedBiosV12NUnixTimeSec == 0)
            {
                return;
            }
            TrySetAttemptedBiosV12Timestamp(0);
            _biosV12NBitSetStatus = BiosV12nStatus.EnabledAfterEnablementAttempt;
        }

        /// <summary>
        /// Unlike the first-install setter, this one overwrites on every change, so it tracks the
        /// most recent successful install.
        /// </summary>
        private bool TrySetLastInstalledHypervisor(
            HypervisorModuleState.Types.InstalledHypervisor value) =>
            _mutableStateObservable.Mutate(state =>
            {
                if (state.LastInstalledHypervisor != value)
                {
                    state.LastInstalledHypervisor = value;
                    return true;
                }
                return false;
            });

        // Returns the last reboot timestamp in unix-time seconds
        // Clock can shift forward and backword, so the difference could be an order or two off
        // (we see 10-20s) Since we just want to know when the timestamp is larger than
        // last restart, this is good enough
        private ulong GetLastRebootTimeStamp()
        {
            // For example, 3,600,000 ms of uptime gives 3600 s, and with a current time of
            // 1,000,000 s the result is 996,400. Integer division drops the sub-second remainder.
            ulong uptimeSeconds = _kernel32NativeMethods.GetTickCount64() / 1000;
            return (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds() - uptimeSeconds;
        }

        /// <summary>
        /// Returns NoAttempt without touching the stored status when no attempt is pending.
        /// Otherwise it re-derives the status from the persisted exit code.
        /// </summary>
        public BiosV12nStatus OnBiosV12nDisabled()
        {
            if(State.AttemptedBiosV12NUnixTimeSec == 0)
            {
               return BiosV12nStatus.NoAttempt;
            }
            long exitCode = State.InstallHypervisorExitCode;

            _biosV12NBitSetStatus = ExitCodeToBiosV12NBitSetStatus(exitCode);
            // An installer success combined with a reboot after the attempt means the reboot did
            // not enable virtualization. For example, an attempt at 1,000 s and a reboot computed
            // at 1,050 s gives EnablementReceivedAfterReboot.
            if (GetLastRebootTimeStamp() > State.AttemptedBiosV12NUnixTimeSec &&
                _biosV12NBitSetStatus == BiosV12nStatus.EnablementReceivedNoReboot)
            {
                _biosV12NBitSetStatus = BiosV12nStatus.EnablementReceivedAfterReboot;
                _log.Error($"Virtualization is still not enabled after reboot");
            }
            return _biosV12NBitSetStatus;
        }

        /// <summary>
        /// Overwritten on every call until a game has launched, after which the value is frozen and
        /// false is returned.
        /// </summary>
        public bool SetGhaxmExitCodeBeforeGamePlayed(long exitCode) =>
            _mutableStateObservable.Mutate(state =>
            {
                if (state.SuccessfullyLaunchedAndroidGame)
                {
                    return false;
                }
                state.GhaxmExitCodeBeforeGamePlayed = exitCode;
                return true;
            });

        /// <summary>
        /// Stores a reason only while none is set and no game has launched, so the first reason
        /// wins. TrySetSuccessfullyLaunchedAndroidGame relies on this when it stores None.
        /// </summary>
        public bool SetGhaxmIncompatibilityReason(
            HypervisorModuleState.Types.GhaxmIncompatibilityReason reason) =>
            _mutableStateObservable.Mutate(state =>
            {
                if (state.SuccessfullyLaunchedAndroidGame ||
                    state.GhaxmIncompatibilityReason !=
                        HypervisorModuleState.Types.GhaxmIncompatibilityReason.Unknown)
                {
                    return false;
                }
                state.GhaxmIncompatibilityReason = reason;
                return true;
            });
    }
}
