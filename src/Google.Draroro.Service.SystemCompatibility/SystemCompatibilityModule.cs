/*
 * Decides whether this machine meets the hardware, OS, virtualization and hypervisor requirements,
 * publishes the verdict to observers and to a scope, and drives the follow-up flows that enable a
 * hypervisor or offer a restart. The controller is handed out only after
 * CreateHardwareAllowListAsync has captured the active hypervisor controller and built the allow
 * list, and the check methods rely on both fields being set. Each check collects a system spec and
 * tier assessment into an AssessmentAndLoggingDetails, runs the ordered requirement gates, and
 * commits the outcome through UpdateCompatibilityState. Structured events are chained onto
 * _analysisLoggingTask so each one waits for the one before it. They are sent only when logging is
 * enabled and a check ID could be read or created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Service.Recorder.API;
using Google.Play.Games.Service.UI;
using Google.Draroro.Service.SystemCompatibility;
using Google.Draroro.Service.RuntimeSettings;
using Google.Draroro.HardwareInfo;
using Google.Draroro.Scoping;
using Google.Draroro.Shared.V1;
using Google.Play.Games.HardwareAssessor;
using Google.Play.Games.Service.HardwareInfo.API;
using Google.Play.Games.Logging;
using Google.Play.Games.Service.BattlestarEnvironment.API;
using Google.Draroro.Utils;
using Microsoft.Win32;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Resources;
using Google.Protobuf;
using SystemIncompatibilityReason = Google.Draroro.Service.SystemCompatibility.SystemIncompatibilityReasonWrapper.Types.SystemIncompatibilityReason;
using SystemCompatibilityAnalysisStartOrigin = Google.Draroro.Service.SystemCompatibility.ISystemCompatibilityModule.SystemCompatibilityAnalysisStartOrigin;
using HypervisorType = Google.Play.Games.Metrics.HypervisorType;

namespace Google.Draroro.Service.SystemCompatibility {
    /// <summary>
    /// Acts as both the module and the controller it provides. The controller methods are explicit
    /// interface implementations, so callers reach them only through the scoped
    /// ISystemCompatibilityController from GetController.
    /// </summary>
    public class SystemCompatibilityModule : Module<Scoping.BssStages.Runnable>, ISystemCompatibilityModule, ISystemCompatibilityController {
        static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// This file under the local app data folder holds the ID attached to every structured
        /// event. LogAnalysisSuccessAsync empties it after a successful check. Later reads then
        /// return an empty ID, and ShouldLog stays false for as long as the file exists.
        /// </summary>
        const string LoggingIdFileName = "compatibility_check_id";

        public SystemCompatibilityModule(
            IRecorderModule recorderModule,
            IDialogService dialogService,
            IHypervisorModule hypervisorModule,
            IRuntimeSettingsModule runtimeSettingsModule,
            IHardwareCompatibilityLib hardwareCompatibilityLib,
            IHardwareInfoModule hardwareInfoModule,
            IBattlestarEnvironment battlestarEnvironment,
            IOemDb oemDb,
            IHardwareTierProvider hardwareTierProvider) {
            // The hypervisor module is only checked here and not stored. Its Controller is
            // consumed once, when the scoped controller is built below.
            Require.NotNull(hypervisorModule);
            _recorderModule = Require.NotNull(recorderModule);
            _dialogService = Require.NotNull(dialogService);
            _systemCompatibleSource = CreateScopedEntitySource<bool>();
            _runtimeSettingsModule = Require.NotNull(runtimeSettingsModule);
            _hardwareCompatibilityLib = Require.NotNull(hardwareCompatibilityLib);
            _hardwareInfoModule = Require.NotNull(hardwareInfoModule);
            _battlestarEnvironment = Require.NotNull(battlestarEnvironment);
            _oemDb = Require.NotNull(oemDb);
            _hardwareTierProvider = Require.NotNull(hardwareTierProvider);
            // Computed once for the module's lifetime. Incompatibility is suppressed in a dev
            // environment, or when the environment variable parses as true.
            _shouldSuppressIncompatibility =
                _battlestarEnvironment.IsDev || IsIncompatibilitySuppressedViaEnvironmentVariable();
            _recorderLogger = _recorderModule.GlobalRecorderLogger;
            // Chains CreateHardwareAllowListAsync to run with the hypervisor controller before
            // this instance is provided as ISystemCompatibilityController. This is what lets the
            // controller methods use _hypervisorController and _hardwareAllowList without null
            // checks.
            _controller = this.WhenActive(hypervisorModule.Controller)
                .After(CreateHardwareAllowListAsync)
                .JustProvide<ISystemCompatibilityController>(this);
        }

        /// <summary>
        /// Convert.ToBoolean on a string accepts only "true" or "false", ignoring case and
        /// surrounding whitespace. An unset variable gives null, which converts to false. A value
        /// such as "1" or "yes" throws FormatException, which the catch turns into false.
        /// </summary>
        static bool IsIncompatibilitySuppressedViaEnvironmentVariable() {
            try {
                bool result =
                    Convert.ToBoolean(Environment.GetEnvironmentVariable("GOOGLE_PLAY_GAMES_SUPPRESS_COMPATIBILITY_CHECK"));

                if (result) {
                    _log.Warn($"Compatibility check has been suppressed. System configuration might be",
                        $"unsupported");
                }

                return result;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Runs synchronously and returns a completed task. It stores the controller that every
        /// later check calls into and builds the allow list from the OEM database.
        /// </summary>
        Task CreateHardwareAllowListAsync(IHypervisorController hypervisorController, CancellationToken ct) {
            _hardwareAllowList = new HardwareAllowList(_oemDb);
            _hypervisorController = hypervisorController;
            return Task.CompletedTask;
        }

        public IStateObservable<SystemCompatibilityResult> ObservableSystemCompatibilityState =>
            _systemCompatibilityState.AsStateObservable;

        public IAsyncObservable<bool> SystemIsCompatibleState => _systemIsCompatibleState;

        public Scope SystemCompatibleScope => _systemCompatibleSource;

        /// <summary>
        /// Reads the tier from the last committed result. It falls back to default(Tier) when that
        /// result carries no assessment or no machine tier, as the initial Success state may.
        /// </summary>
        public Tier AssessedMachineTier => _systemCompatibilityState.GetCurrentState().Assessment?.MachineTier?.MachineTier ?? default(Tier);

        /// <summary>
        /// Starts as Success before any check has run, while _systemIsCompatibleState below starts
        /// as false. Observers of the two can disagree until the first UpdateCompatibilityState
        /// call.
        /// </summary>
        readonly MutableObservable<SystemCompatibilityResult> _systemCompatibilityState =
            new MutableObservable<SystemCompatibilityResult>(SystemCompatibilityResult.Success, null, null, true);

        readonly MutableObservable<bool> _systemIsCompatibleState = new MutableObservable<bool>(false, null, null, false);

        readonly IRecorderModule _recorderModule;
        readonly IDialogService _dialogService;
        readonly ScopedEntitySource<bool> _systemCompatibleSource;
        readonly IRuntimeSettingsModule _runtimeSettingsModule;
        readonly IHardwareCompatibilityLib _hardwareCompatibilityLib;
        readonly IHardwareInfoModule _hardwareInfoModule;
        readonly IBattlestarEnvironment _battlestarEnvironment;
        readonly IOemDb _oemDb;
        readonly IHardwareTierProvider _hardwareTierProvider;
        readonly bool _shouldSuppressIncompatibility;
        readonly IRecorderLogger _recorderLogger;
        readonly Scoped<ISystemCompatibilityController> _controller;
        /// <summary>
        /// Set by CreateHardwareAllowListAsync, not in the constructor.
        /// </summary>
        IHardwareAllowList _hardwareAllowList;
        IHypervisorController _hypervisorController;
        /// <summary>
        /// Tail of the logging chain shared by every flow in this class. Each logging call awaits
        /// the current tail and is stored as the new tail, so events go out in call order across
        /// checks.
        /// </summary>
        Task _analysisLoggingTask = Task.CompletedTask;

        public Scoped<ISystemCompatibilityController> GetController() => _controller;

        /// <summary>
        /// Returns the tail as it stands at the moment of the call. Events chained after that are
        /// not included in the returned task.
        /// </summary>
        Task ISystemCompatibilityController.WaitUntilAnalysisLoggingCompletesAsync() => _analysisLoggingTask;

        /// <summary>
        /// Copied into each AssessmentAndLoggingDetails when it is built, so changing it affects
        /// only checks started afterwards.
        /// </summary>
        public bool IsLoggingEnabled { get; set; } = false;

        /// <summary>
        /// Commits the full result first, then the boolean derived from it. The compatible scope is
        /// only ever provided on success; a later failing result does not withdraw it here.
        /// </summary>
        void UpdateCompatibilityState(SystemCompatibilityResult result) {
            _systemCompatibilityState.Commit(result, default, false);
            _systemIsCompatibleState.Commit(result.IsSuccessful(), default, true);
            if (result.IsSuccessful()) {
                _systemCompatibleSource.TryProvide(true);
            }
        }

        /// <summary>
        /// Quick launch gate based only on GPU adapters. A driver failure takes precedence over a
        /// display failure; if both are reported the result is OutOfDateDrivers. A display failure
        /// alone is ignored when incompatibility is suppressed.
        /// </summary>
        async Task<SystemCompatibilityResult> ISystemCompatibilityController.CheckCanLaunchAsync() {
            List<MinimumRequirementFailReason> launchBlockers = SystemCompatibilityAssessor.AssessLaunchBlockers(await GetGpuAdaptersAsync());

            SystemCompatibilityResult result = SystemCompatibilityResult.Success;
            if (launchBlockers.Contains(MinimumRequirementFailReason.FailedDriverCheck)) {
                result = new SystemCompatibilityResult(
                    SystemIncompatibilityReason.OutOfDateDrivers,
                    StringResources.SystemRequirementErrorTitle,
                    StringResources.SystemRequirementOutOfDateDrivers,
                    assessment: null,
                    compatibilityCheckId: null,
                    recordDetailsTask: null,
                    requestsForceEnableWhpx: false);
            } else if (launchBlockers.Contains(MinimumRequirementFailReason.FailedDisplayCheck)) {
                if (_shouldSuppressIncompatibility) {
                    _log.Warn($"Display not found but ignoring as incompatibility is suppressed.");
                } else {
                    result = new SystemCompatibilityResult(
                        SystemIncompatibilityReason.DisplayNotFound,
                        StringResources.SystemRequirementErrorTitle,
                        StringResources.SystemRequirementDisplayNotFoundText,
                        assessment: null,
                        compatibilityCheckId: null,
                        recordDetailsTask: null,
                        requestsForceEnableWhpx: false);
                }
            }

            // result still equals SystemCompatibilityResult.Success when neither blocker applied,
            // or when the display blocker was suppressed.
            if (result == SystemCompatibilityResult.Success) {
                _log.Info($"launch can proceed");
            } else {
                // A full assessment is run only on the blocked path. Its main purpose is to record
                // events, and it passes the launch blockers in so they join the assessment's fail
                // reasons.
                AssessmentAndLoggingDetails assessmentAndLoggingDetails =
                    await GetAssessmentAndStartLoggingAsync(SystemCompatibilityAnalysisStartOrigin.Startup,
                        launchBlockers);
                // The three events are chained in this order: acquired failure, launch blocked,
                // then the check-end failure carrying the incompatibility reason.
                _analysisLoggingTask = assessmentAndLoggingDetails.LogCompatibilityEventAsync(
                    _analysisLoggingTask,
                    BattlestarEventCode.STRUCTURED_LOG_COMPATIBILITY_ACQUIRED_FAILURE);
                _analysisLoggingTask = assessmentAndLoggingDetails.LogCompatibilityEventAsync(
                    _analysisLoggingTask,
                    BattlestarEventCode.STRUCTURED_LOG_COMPATIBILITY_LAUNCH_BLOCKED);

                _analysisLoggingTask = assessmentAndLoggingDetails.LogAnalysisFailureAsync(
                    _analysisLoggingTask, result.IncompatibilityReason);

                _log.Fatal($"launch cannot proceed with reason: {result.IncompatibilityReason}");
            }
            return result;
        }

        /// <summary>
        /// Any exception from the hardware module is logged and replaced by an empty collection.
        /// The assessor then judges the launch blockers as if no adapters were found.
        /// </summary>
        private async Task<IReadOnlyCollection<GpuAdapter>> GetGpuAdaptersAsync() {
            try {
                return await _hardwareInfoModule.GetGpuAdaptersAsync(CancellationToken.None);
            } catch (Exception e) {
                _log.Error($"could not fetch gpu adapters: {e:full}");
                return Array.Empty<GpuAdapter>();
            }
        }

        /// <summary>
        /// Full compatibility check. It builds a fresh assessment, which also logs a start event,
        /// then runs the ordered gates and attaches the assessment to the result before committing
        /// it.
        /// </summary>
        async Task<SystemCompatibilityResult> ISystemCompatibilityController.CheckCompatibilityAsync(
            SystemCompatibilityAnalysisStartOrigin origin) {
            AssessmentAndLoggingDetails assessmentAndLoggingDetails
                = await GetAssessmentAndStartLoggingAsync(origin);

            SystemCompatibilityResult result =
                CheckAllCompatibilityRequirements(assessmentAndLoggingDetails).WithAssessment(
                    assessmentAndLoggingDetails.Assessment);

            if (result.IsSuccessful()) {
                _analysisLoggingTask = assessmentAndLoggingDetails.LogAnalysisSuccessAsync(
                    _analysisLoggingTask, GetLoggingIdPath());
            } else if (result.RequestsEnableHypervisor() == false || _battlestarEnvironment.EnableDelayedCompatibilityCheck) {
                _analysisLoggingTask = assessmentAndLoggingDetails.LogAnalysisFailureAsync(
                    _analysisLoggingTask, result.IncompatibilityReason);
            }

            UpdateCompatibilityState(result);
            if (result.IsSuccessful()) {
                _log.Info($"System is compatible");
            } else {
                _log.Warn($"System is incompatible ({result.IncompatibilityReason})");
            }
            return result;
        }

        /// <summary>
        /// Gathers everything a check needs. It assesses the system, records the machine tier and
        /// any enabled hypervisor as session invariants, decides the current or desired hypervisor,
        /// obtains a check ID, and starts the record-details task. It logs the start event before
        /// returning.
        /// </summary>
        private async Task<AssessmentAndLoggingDetails> GetAssessmentAndStartLoggingAsync(
            SystemCompatibilityAnalysisStartOrigin origin,
            List<MinimumRequirementFailReason> launchBlockerFailReasons = null) {
            // Both tasks are started before either is awaited, so the system spec and the tier
            // assessment are fetched concurrently.
            var systemSpecTask = _hardwareInfoModule.GetSystemSpecAsync(CancellationToken.None);
            var hardwareTierAssessmentTask = _hardwareTierProvider.HardwareTierAssessmentTask;
            SystemSpec systemSpec = await systemSpecTask.ConfigureAwait(continueOnCapturedContext: false);

            var hardwareTierAssessment = await hardwareTierAssessmentTask.ConfigureAwait(continueOnCapturedContext: false);

            // Stays V12NNone when virtualization is already on in the BIOS. Otherwise the
            // hypervisor controller reports the status of any earlier BIOS v12n attempt, which the
            // callback below uses.
            BiosV12nStatus v12nStatus = BiosV12nStatus.V12NNone;
            if (systemSpec.VirtualizationEnabled) {
                _hypervisorController.OnBiosV12nEnabled();
            } else {
                v12nStatus = _hypervisorController.OnBiosV12nDisabled();
            }

            // The assessor receives two callbacks. The first asks the allow list whether the CPU
            // is on the UMA buffer allow list. The second decides whether BIOS v12n can be enabled
            // for the given motherboard and BIOS version.
            SystemCompatibilityAssessment assessment = SystemCompatibilityAssessor.Assess(
                processor => _hardwareAllowList.IsCpuOnUmaBufferAllowList(processor),
                (motherboardManufacturer, motherboardModel, biosVersion) => {
                    // Any status other than V12NNone means an attempt was already made, so a
                    // second one is refused regardless of the allow list.
                    if (v12nStatus != BiosV12nStatus.V12NNone) {
                        _log.Error($"BIOS v12n was attempted before, status {v12nStatus}");
                        return false;
                    }
                    // Both names are needed for the allow-list lookup; a missing one reports that
                    // v12n cannot be enabled.
                    if (string.IsNullOrEmpty(motherboardManufacturer) || string.IsNullOrEmpty(motherboardModel)) {
                        _log.Warn($"Failed to determine the motherboard manufacturer or model");
                        return false;
                    }

                    _log.Info($"Checking BIOS v12n support for {motherboardManufacturer} {motherboardModel}", $"BIOS ver {biosVersion}");
                    if (_hardwareAllowList.CanEnableVirtualization(motherboardManufacturer, motherboardModel, biosVersion)) {
                        return true;
                    }

                    return false;
                }, hardwareTierAssessment, systemSpec, _hardwareCompatibilityLib);

            // UnionWith adds only reasons not already present, so a blocker reported by both the
            // assessor and the launch gate appears once.
            if (launchBlockerFailReasons != null) {
                assessment.MinReqFailReasons.UnionWith(launchBlockerFailReasons);
            }

            // Waits for the recorder state to take the machine tier before continuing, so events
            // logged later in this check see it.
            await this.WhenActive(_recorderModule.RecorderState).BlockingCall(state => {
                state.MergeSessionInvariants(new SessionInvariants {
                    MachineTier = ConvertMachineTier(assessment)
                });
            });

            // The second argument is true only when the virtualization state is Low.
            var enabledHypervisor =
                await _hypervisorController.GetEnabledHypervisorAsync(
                    assessment.SystemSpec.HyperVEnabled,
                    assessment.VirtualizationAssessment.VirtualizationState == VirtualizationRiskLevel.Low);
            if (enabledHypervisor != null) {
                await this.WhenActive(_recorderModule.RecorderState).BlockingCall(state => {
                    state.MergeSessionInvariants(new SessionInvariants {
                        Hypervisor = enabledHypervisor
                    });
                });
            }

            // For example, an enabled hypervisor of type Whpx makes CurrentOrDesiredHypervisor
            // Whpx. With no enabled hypervisor the type is None, and GetDesiredHypervisor picks
            // between Ghaxm and Whpx.
            var existingHypervisor = enabledHypervisor?.HypervisorType ?? HypervisorInvariants.Types.HypervisorType.None;
            assessment.CurrentOrDesiredHypervisor = existingHypervisor == HypervisorInvariants.Types.HypervisorType.None
                ? GetDesiredHypervisor(assessment)
                : ToCompatibilityHypervisorType(existingHypervisor);
            _log.Info($"existingHypervisor={existingHypervisor}", $"currentOrDesiredHypervisor={assessment.CurrentOrDesiredHypervisor}");

            _log.Info($"Final assessment: {assessment}");
            // May be null when the ID file cannot be written or read. ShouldLog is then false for
            // every event of this check.
            string compatibilityCheckId = GetOrCreateCompatibilityCheckLoggingId();
            // Not awaited here. Every logging call awaits it before sending, and the task is also
            // carried on results so follow-up flows can reuse it.
            var recordDetailsTask = GetRecordDetailsAsync(compatibilityCheckId, assessment);
            var assessmentAndLoggingDetails = new AssessmentAndLoggingDetails {
                RecorderLoggerRef = _recorderLogger,
                Assessment = assessment,
                EnabledHypervisor = enabledHypervisor,
                CompatibilityCheckId = compatibilityCheckId,
                RecordDetailsTask = recordDetailsTask,
                IsLoggingEnabled = IsLoggingEnabled
            };
            _analysisLoggingTask = assessmentAndLoggingDetails.LogAnalysisStartAsync(
                _analysisLoggingTask, origin);
            return assessmentAndLoggingDetails;
        }

        /// <summary>
        /// Any other value, None included, maps to HypervisorType.None.
        /// </summary>
        HypervisorType ToCompatibilityHypervisorType(HypervisorInvariants.Types.HypervisorType type) => type switch {
            HypervisorInvariants.Types.HypervisorType.Ghaxm => HypervisorType.Ghaxm,
            HypervisorInvariants.Types.HypervisorType.Whpx => HypervisorType.Whpx,
            _ => HypervisorType.None
        };

        /// <summary>
        /// The first flag passed to IsGhaxmDesired is true when the virtualization state is High.
        /// The second is true when the HyperV enabling risk is HighRisk. Ghaxm is chosen only if
        /// the controller says so; otherwise Whpx.
        /// </summary>
        HypervisorType GetDesiredHypervisor(SystemCompatibilityAssessment assessment) {
            bool isHyperVRisky = assessment.VirtualizationAssessment.HyperVEnablingRiskLevel == HyperVRiskLevel.HighRisk;
            bool canEnableVirtualization = assessment.VirtualizationAssessment.VirtualizationState ==
                                           VirtualizationRiskLevel.High;
            return _hypervisorController.IsGhaxmDesired(canEnableVirtualization, isHyperVRisky)
                ? HypervisorType.Ghaxm
                : HypervisorType.Whpx;
        }

        /// <summary>
        /// Runs the gates in a fixed order and returns at the first failure: hardware and OS,
        /// virtualization disabled, virtualization high risk, then hypervisor availability. The
        /// events logged depend on how far the check got.
        /// </summary>
        SystemCompatibilityResult CheckAllCompatibilityRequirements(
            AssessmentAndLoggingDetails assessmentAndLoggingDetails) {
            ISet<MinimumRequirementFailReason> failReasons = assessmentAndLoggingDetails.Assessment.MinReqFailReasons;

            SystemCompatibilityResult
                baseRequirementsResult = CheckHardwareAndOsRequirements(assessmentAndLoggingDetails, failReasons);
            if (!baseRequirementsResult.IsSuccessful()) {
                return baseRequirementsResult;
            }

            _analysisLoggingTask = assessmentAndLoggingDetails.LogCompatibilityEventAsync(
                _analysisLoggingTask,
                BattlestarEventCode.STRUCTURED_LOG_COMPATIBILITY_ALLOWED_BASE_DEVICE_REQUIREMENTS);
            SystemCompatibilityResult virtualizationResult = CheckVirtualizationRequirement(failReasons);
            if (!virtualizationResult.IsSuccessful()) {
                _analysisLoggingTask = assessmentAndLoggingDetails.LogCompatibilityEventAsync(_analysisLoggingTask,
                    BattlestarEventCode.STRUCTURED_LOG_COMPATIBILITY_ALLOWED_VIRTUALIZATION_REQUIREMENTS);
                return virtualizationResult;
            }

            // Virtualization is on, but its risk level is High, so the check stops with
            // VirtualizationHighRisk and carries the assessment and logging details.
            if (assessmentAndLoggingDetails.Assessment.VirtualizationAssessment.VirtualizationState ==
                VirtualizationRiskLevel.High) {
                _analysisLoggingTask = assessmentAndLoggingDetails.LogCompatibilityEventAsync(
                    _analysisLoggingTask,
                    BattlestarEventCode.STRUCTURED_LOG_COMPATIBILITY_ALLOWED_VIRTUALIZATION_REQUIREMENTS);
                return new SystemCompatibilityResult(SystemIncompatibilityReason.VirtualizationHighRisk,
                    assessment: assessmentAndLoggingDetails.Assessment,
                    compatibilityCheckId: assessmentAndLoggingDetails.CompatibilityCheckId,
                    recordDetailsTask: assessmentAndLoggingDetails.RecordDetailsTask);
            }

            _analysisLoggingTask = assessmentAndLoggingDetails.LogCompatibilityEventAsync(_analysisLoggingTask,
                BattlestarEventCode.STRUCTURED_LOG_COMPATIBILITY_ALLOWED_VIRTUALIZATION_NO_RISK_REQUIREMENTS);
            _analysisLoggingTask = assessmentAndLoggingDetails.LogCompatibilityEventAsync(_analysisLoggingTask,
                BattlestarEventCode.STRUCTURED_LOG_COMPATIBILITY_ACQUIRED_SUCCESS);

            // Every gate passed, but no hypervisor is enabled, so the result is
            // HypervisorUnavailable rather than Success.
            if (assessmentAndLoggingDetails.EnabledHypervisor == null) {
                _analysisLoggingTask = assessmentAndLoggingDetails.LogCompatibilityEventAsync(_analysisLoggingTask,
                    BattlestarEventCode.STRUCTURED_LOG_COMPATIBILITY_LAUNCH_IN_BLOCKED_STATE);
                return new SystemCompatibilityResult(SystemIncompatibilityReason.HypervisorUnavailable,
                    assessment: assessmentAndLoggingDetails.Assessment,
                    compatibilityCheckId: assessmentAndLoggingDetails.CompatibilityCheckId,
                    recordDetailsTask: assessmentAndLoggingDetails.RecordDetailsTask);
            }

            _analysisLoggingTask = assessmentAndLoggingDetails.LogCompatibilityEventAsync(_analysisLoggingTask,
                BattlestarEventCode.STRUCTURED_LOG_COMPATIBILITY_LAUNCH_IN_FUNCTIONAL_STATE);
            return SystemCompatibilityResult.Success;
        }

        /// <summary>
        /// Replaces every "{NUM}" in the text. For example, "A{NUM}B" with 4 becomes "A4B".
        /// </summary>
        static string FillPlaceholder(string s, int x) {
            return s.Replace("{NUM}", x.ToString());
        }

        /// <summary>
        /// Returns true when the enforcement bar does not block. The runtime bypass setting and the
        /// installer's SkipIgnoreUserMismatch behaviour pass every bar.
        /// NonSuppressableAndNonBypassable always blocks otherwise. SuppressableAndNonBypassable
        /// blocks unless incompatibility is suppressed. SuppressableAndBypassable and None pass.
        /// </summary>
        bool ValidateEnforcementBarMet(BlockingEnforcementBar enforcementBar) {
            if (_runtimeSettingsModule.SystemIncompatibilityBypassed) {
                return true;
            }

            // With a null installer parameter or customization, the ?. chain yields null, which is
            // not equal to the enum value, so the check falls through.
            if (_battlestarEnvironment.BattlestarInstallerParams?.BehaviorCustomization?.SystemCompatBehavior ==
                BattlestarInstallerParams.Types.BehaviorCustomization.Types.SystemCompatBehavior
                    .SkipIgnoreUserMismatch) {
                return true;
            }

            if (enforcementBar == BlockingEnforcementBar.NonSuppressableAndNonBypassable) {
                return false;
            }

            if (enforcementBar == BlockingEnforcementBar.SuppressableAndNonBypassable &&
                !_shouldSuppressIncompatibility) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Decides the first gate. A blocking bar returns the base-requirement failure. With no
        /// enabled hypervisor, the hypervisor-specific requirements are checked next. Otherwise it
        /// returns Success and logs whether any unmet requirement was let through.
        /// </summary>
        SystemCompatibilityResult CheckHardwareAndOsRequirements(
            AssessmentAndLoggingDetails assessmentAndLoggingDetails,
            ISet<MinimumRequirementFailReason> failReasons) {
            _analysisLoggingTask = assessmentAndLoggingDetails.LogCompatibilityEventAsync(
                _analysisLoggingTask,
                BattlestarEventCode.STRUCTURED_LOG_COMPATIBILITY_ACQUIRED_FAILURE);
            BlockingEnforcementBar enforcementBar = AreHardwareAndOsRequirementsMet(failReasons);

            if (!ValidateEnforcementBarMet(enforcementBar)) {
                _analysisLoggingTask = assessmentAndLoggingDetails.LogCompatibilityEventAsync(
                    _analysisLoggingTask,
                    BattlestarEventCode.STRUCTURED_LOG_COMPATIBILITY_LAUNCH_BLOCKED);
                // Reached only for a bar that requires BaseReqCpu, BaseReqCoreCount or BaseReqRam.
                // Each of these adds a line to the message, so the InvalidOperationException in
                // the helper is not hit from this path.
                return GetHardwareAndOsIncompatibilityResult(failReasons);
            }

            // If we are not supporting a hypervisor check if we lack hypervisor requirements, and if so, block the compatibility check.
            if (assessmentAndLoggingDetails.EnabledHypervisor == null) {
                // Ghaxm is treated as desired when the hypervisor chosen during assessment is
                // Ghaxm. This affects whether the device guard risks block.
                SystemCompatibilityResult hypervisorRequirementsCheckResults
                    = CheckHypervisorMissingRequirements(
                        assessmentAndLoggingDetails.Assessment.SystemSpec, failReasons,
                        ghaxmDesired: assessmentAndLoggingDetails.Assessment.CurrentOrDesiredHypervisor ==
                                      HypervisorType.Ghaxm);
                if (!hypervisorRequirementsCheckResults.IsSuccessful()) {
                    _analysisLoggingTask = assessmentAndLoggingDetails.LogCompatibilityEventAsync(
                        _analysisLoggingTask,
                        BattlestarEventCode.STRUCTURED_LOG_COMPATIBILITY_LAUNCH_BLOCKED);
                    return hypervisorRequirementsCheckResults;
                }
            }

            // None means no base requirement failed. Any other bar that reaches here passed
            // validation, and it is recorded with the compatible-with-error event instead.
            if (enforcementBar == BlockingEnforcementBar.None) {
                _analysisLoggingTask = assessmentAndLoggingDetails.LogCompatibilityEventAsync(
                    _analysisLoggingTask,
                    BattlestarEventCode.STRUCTURED_LOG_COMPATIBILITY_LAUNCH_COMPATIBLE);
                return SystemCompatibilityResult.Success;
            }
            _analysisLoggingTask = assessmentAndLoggingDetails.LogCompatibilityEventAsync(
                _analysisLoggingTask,
                BattlestarEventCode.STRUCTURED_LOG_COMPATIBILITY_LAUNCH_COMPATIBLE_WITH_ERROR);

            return SystemCompatibilityResult.Success;
        }

        /// <summary>
        /// The strictest bar found wins because the checks run in order. For example, {BaseReqRam,
        /// BaseReqGpu} gives SuppressableAndNonBypassable, since BaseReqRam is checked before
        /// BaseReqGpu. Reasons not named here, such as BaseReqVirtualizationDisabled or
        /// BaseReqStorageSize, leave the bar at None.
        /// </summary>
        static BlockingEnforcementBar AreHardwareAndOsRequirementsMet(
            ISet<MinimumRequirementFailReason> failReasons) {
            if (failReasons.Contains(MinimumRequirementFailReason.BaseReqCpu)) {
                return BlockingEnforcementBar.NonSuppressableAndNonBypassable;
            }

            if (failReasons.Contains(MinimumRequirementFailReason.BaseReqCoreCount) ||
                failReasons.Contains(MinimumRequirementFailReason.BaseReqRam)) {
                return BlockingEnforcementBar.SuppressableAndNonBypassable;
            }

            if (failReasons.Contains(MinimumRequirementFailReason.BaseReqOsVersion) ||
                failReasons.Contains(MinimumRequirementFailReason.BaseReqStorageType) ||
                failReasons.Contains(MinimumRequirementFailReason.BaseReqGpu) ||
                failReasons.Contains(MinimumRequirementFailReason.BaseReqRamSize) ||
                failReasons.Contains(MinimumRequirementFailReason.BaseReqCpuCores)) {
                return BlockingEnforcementBar.SuppressableAndBypassable;
            }

            return BlockingEnforcementBar.None;
        }

        /// <summary>
        /// Values are only compared for equality; the declaration order carries no meaning.
        /// </summary>
        enum BlockingEnforcementBar {
            None,
            NonSuppressableAndNonBypassable,
            SuppressableAndNonBypassable,
            SuppressableAndBypassable
        }

        /// <summary>
        /// The title is the bypass warning title whatever canUserBypass is; only the first body
        /// line depends on it.
        /// </summary>
        SystemCompatibilityResult GetHardwareAndOsIncompatibilityResult(
            ISet<MinimumRequirementFailReason> failReasons,
            bool canUserBypass = false) {
            GetHardwareAndOsIncompatibilityResultData(failReasons, canUserBypass, out var incompatibilityReason, out var errorMessage);
            return new SystemCompatibilityResult(incompatibilityReason,
                StringResources.SystemRequirementBypassUnmetBaseReqsWarningTitle, errorMessage);
        }

        /// <summary>
        /// Builds one text line per recognised fail reason in the set's enumeration order. Reasons
        /// without a case add nothing. BaseReqCpuCores and BaseReqCoreCount share a line, as do
        /// BaseReqRam and BaseReqRamSize, so a set holding both members of a pair adds that line
        /// twice.
        /// </summary>
        static void GetHardwareAndOsIncompatibilityResultData(ISet<MinimumRequirementFailReason> failReasons,
            bool canUserBypass, out SystemIncompatibilityReason incompatibilityReason, out string errorMessage) {
            List<string> missingBaseSpecs = new List<string>();

            foreach (MinimumRequirementFailReason minimumRequirementFailReason in failReasons) {
                switch (minimumRequirementFailReason) {
                    case MinimumRequirementFailReason.BaseReqCpu:
                        missingBaseSpecs.Add(
                            StringResources.SystemRequirementCpu_v2025);
                        break;

                    case MinimumRequirementFailReason.BaseReqCpuCores:
                    case MinimumRequirementFailReason.BaseReqCoreCount:
                        missingBaseSpecs.Add(
                            FillPlaceholder(StringResources.SystemBaseRequirementPhysicalCores, 4));
                        break;

                    case MinimumRequirementFailReason.BaseReqRam:
                    case MinimumRequirementFailReason.BaseReqRamSize:
                        missingBaseSpecs.Add(FillPlaceholder(StringResources.SystemBaseRequirementRam, 8));
                        break;

                    case MinimumRequirementFailReason.BaseReqOsVersion:
                        missingBaseSpecs.Add(StringResources.SystemBaseRequirementOsVersion);
                        break;

                    case MinimumRequirementFailReason.BaseReqStorageType:
                        missingBaseSpecs.Add(StringResources.SystemBaseRequirementStorageDrive);
                        break;

                    case MinimumRequirementFailReason.BaseReqGpu:
                        missingBaseSpecs.Add(StringResources.SystemBaseRequirementGpu);
                        break;
                }
            }

            // The count is taken before the virtualization line is appended. So {BaseReqGpu,
            // BaseReqVirtualizationDisabled} still gives UnsupportedGpu, while {BaseReqGpu,
            // BaseReqOsVersion} gives UnsatisfiedBaseRequirements.
            if (missingBaseSpecs.Count > 0) {
                incompatibilityReason =
                    (missingBaseSpecs.Count == 1 && failReasons.Contains(MinimumRequirementFailReason.BaseReqGpu))
                        ? SystemIncompatibilityReason.UnsupportedGpu
                        : SystemIncompatibilityReason.UnsatisfiedBaseRequirements;
                if (failReasons.Contains(
                        MinimumRequirementFailReason.BaseReqVirtualizationDisabled)) {
                    missingBaseSpecs.Add(StringResources.SystemBaseRequirementVirtualization);
                }

                // Prepends a header line and an empty string. After joining with newlines, this
                // leaves a blank line between the header and the list of missing specs.
                missingBaseSpecs.InsertRange(0, new string[]
                    {
                        canUserBypass
                            ? StringResources.SystemRequirementBypassUnmetBaseReqsWarningText
                            : StringResources.SystemBaseRequirementsNotMetDialogText_v2025, "",
                    }
                );
                errorMessage = string.Join(Environment.NewLine, missingBaseSpecs);
                _log.Warn($"Missing base specs: {errorMessage}");
                return;
            }

            // Reached when no fail reason matched a case above. Callers must pass a set with at
            // least one recognised base requirement.
            throw new InvalidOperationException("Unexpected passing of all hardware/OS requirements");
        }

        /// <summary>
        /// AMD insufficient video memory blocks whichever hypervisor is in play. The device guard
        /// risks block only when Ghaxm is not desired, and the message has the system manufacturer
        /// and model substituted into its placeholders.
        /// </summary>
        static SystemCompatibilityResult CheckHypervisorMissingRequirements(
            SystemSpec systemSpec,
            ISet<MinimumRequirementFailReason> failReasons,
            bool ghaxmDesired) {
            if (failReasons.Contains(MinimumRequirementFailReason.RiskAmdInsufficientVideoMemory)) {
                return new SystemCompatibilityResult(
                    SystemIncompatibilityReason.AmdVideoMemory,
                    StringResources.SystemRequirementErrorTitle,
                    StringResources.SystemRequirementAmdVideoMemoryText);
            }

            if (ghaxmDesired == false) {
                if (failReasons.Contains(MinimumRequirementFailReason.RiskVirtualizationDeviceGuardFeatureOn) ||
                    failReasons.Contains(MinimumRequirementFailReason.RiskVirtualizationDeviceGuardPartialSupport)) {
                    return new SystemCompatibilityResult(
                        SystemIncompatibilityReason.HypervisorUnavailable,
                        StringResources.SystemRequirementErrorTitle,
                        StringResources.SystemRequirementModelNotSupportedText.Replace(
                                "{SYSTEM_MANUFACTURER}", systemSpec.SystemManufacturer)
                            .Replace("{SYSTEM_MODEL}", systemSpec.SystemModel));
                }
            }

            return SystemCompatibilityResult.Success;
        }

        static SystemCompatibilityResult CheckVirtualizationRequirement(
            ISet<MinimumRequirementFailReason> failReasons) {
            if (failReasons.Contains(MinimumRequirementFailReason.BaseReqVirtualizationDisabled)) {
                return new SystemCompatibilityResult(
                    SystemIncompatibilityReason.VirtualizationDisabled);
            }

            return SystemCompatibilityResult.Success;
        }

        /// <summary>
        /// Runs the hypervisor enabling flow for a previous result, then commits and returns a new
        /// result. With delayed checking on, a fresh assessment and check ID are produced.
        /// Otherwise the previous check ID and record-details task are reused, with no assessment.
        /// </summary>
        async Task<SystemCompatibilityResult> ISystemCompatibilityController.EnableHypervisorAsync(
            SystemCompatibilityResult previousResult) {
            _log.Info($"Beginning flow to enable hypervisor");

            AssessmentAndLoggingDetails assessmentAndLoggingDetails;

            if (_battlestarEnvironment.EnableDelayedCompatibilityCheck) {
                assessmentAndLoggingDetails = await GetAssessmentAndStartLoggingAsync(
                    SystemCompatibilityAnalysisStartOrigin.EnableHypervisor);
            } else {
                assessmentAndLoggingDetails = new AssessmentAndLoggingDetails {
                    RecorderLoggerRef = _recorderLogger,
                    Assessment = null,
                    EnabledHypervisor = null,
                    CompatibilityCheckId = previousResult.CompatibilityCheckId,
                    RecordDetailsTask = previousResult.RecordDetailsTask,
                    IsLoggingEnabled = IsLoggingEnabled
                };
            }

            _analysisLoggingTask = assessmentAndLoggingDetails.LogCompatibilityEventAsync(_analysisLoggingTask,
                BattlestarEventCode.STRUCTURED_LOG_COMPATIBILITY_ACQUIRED_SUCCESS);

            // Read from the previous result before the call, because it changes how the
            // controller's answer is interpreted below.
            bool forceEnableWhpx = previousResult.RequestsForceEnableWhpx();

            SystemIncompatibilityReason result = await _hypervisorController.EnableHypervisorAsync(
                assessmentAndLoggingDetails.CompatibilityCheckId,
                previousResult.HasVirtualizationEnabled(),
                previousResult.RequestsEnableVirtualization(),
                previousResult.IsHyperVEnablingRisky(),
                _hardwareAllowList,
                forceEnableWhpx);

            // When WHPX is force-enabled, the controller's answer only decides whether a restart
            // is requested; the reported reason stays the previous one. For example, an answer of
            // HypervisorRequiresRestart keeps the previous reason and sets
            // requestsForceEnableWhpx. Any other answer keeps the previous reason with the flag
            // cleared.
            bool requestsRestart = forceEnableWhpx && result == SystemIncompatibilityReason.HypervisorRequiresRestart;
            if (forceEnableWhpx) {
                result = previousResult.IncompatibilityReason;
            }

            // The assessment comes from the previous result even when a fresh one was built above.
            var newResult = new SystemCompatibilityResult(result,
                assessment: previousResult.Assessment,
                compatibilityCheckId: assessmentAndLoggingDetails.CompatibilityCheckId,
                requestsForceEnableWhpx: requestsRestart);

            // Unlike CheckCompatibilityAsync, an end event is always logged here, followed by the
            // functional or blocked state event.
            _analysisLoggingTask = newResult.IsSuccessful()
                ? assessmentAndLoggingDetails.LogAnalysisSuccessAsync(_analysisLoggingTask, GetLoggingIdPath())
                : assessmentAndLoggingDetails.LogAnalysisFailureAsync(_analysisLoggingTask,
                    newResult.IncompatibilityReason);
            _analysisLoggingTask = assessmentAndLoggingDetails.LogCompatibilityEventAsync(_analysisLoggingTask,
                newResult.IsSuccessful()
                    ? BattlestarEventCode.STRUCTURED_LOG_COMPATIBILITY_LAUNCH_IN_FUNCTIONAL_STATE
                    : BattlestarEventCode.STRUCTURED_LOG_COMPATIBILITY_LAUNCH_IN_BLOCKED_STATE);

            UpdateCompatibilityState(newResult);
            return newResult;
        }

        /// <summary>
        /// Shows the restart prompt and restarts only if AskRestartAsync agrees. The details reuse
        /// the previous check ID and record-details task, so the events attach to the same check.
        /// </summary>
        async Task ISystemCompatibilityController.AskAndTryRestartAsync(
            SystemCompatibilityResult previousResult,
            Action<ServiceExitReason> rebootAndRelaunch) {
            // Callers must only use this for a result that requires or requests a restart;
            // anything else fails this precondition.
            Require.True(previousResult.RequiresRestart() || previousResult.RequestsRestart());
            Require.NotNull(rebootAndRelaunch);

            AssessmentAndLoggingDetails assessmentAndLoggingDetails = new AssessmentAndLoggingDetails
            {
                RecorderLoggerRef = _recorderLogger,
                Assessment = previousResult.Assessment,
                EnabledHypervisor = null,
                CompatibilityCheckId = previousResult.CompatibilityCheckId,
                RecordDetailsTask = previousResult.RecordDetailsTask,
                IsLoggingEnabled = IsLoggingEnabled
            };
            if (await AskRestartAsync(assessmentAndLoggingDetails)) {
                await TryRestartAsync(assessmentAndLoggingDetails, rebootAndRelaunch);
            }
        }

        /// <summary>
        /// Returns whether a restart should proceed. Declining the dialog gives false. Accepting
        /// with no pending system update gives true. With a pending update, it proceeds only on
        /// Windows 11 or later, or when the install-at-shutdown registry value is 1. Otherwise it
        /// shows a failure dialog and returns false.
        /// </summary>
        private async Task<bool> AskRestartAsync(AssessmentAndLoggingDetails assessmentAndLoggingDetails) {
            // Read before the dialog is shown, so the decision uses the update state from when the
            // prompt appeared.
            bool updatePending = IsSystemUpdatePending();

            DialogModel dialogModel = new DialogModel {
                Header = StringResources.UpdateSettingsRestartWarningTitle,
                Body = StringResources.UpdateSettingsRestartWarningText,
                PrimaryAction = StringResources.RestartButtonText,
                SecondaryAction = StringResources.DialogCloseText
            };

            DialogOutcome outcome = await _dialogService.ShowThemedDialogAsync(dialogModel, CancellationToken.None);
            if (outcome != DialogOutcome.Primary) {
                _log.Info($"User declined offer to restart");
                _analysisLoggingTask = assessmentAndLoggingDetails.LogCompatibilityEventAsync(
                    _analysisLoggingTask,
                    BattlestarEventCode.STRUCTURED_LOG_STRONG_COMPATIBILITY_POPUP_DENY_REBOOT);
                return false;
            }

            _log.Info($"User accepted offer to restart");
            _analysisLoggingTask = assessmentAndLoggingDetails.LogCompatibilityEventAsync(
                _analysisLoggingTask,
                BattlestarEventCode.STRUCTURED_LOG_STRONG_COMPATIBILITY_POPUP_ACCEPT_REBOOT);

            if (!updatePending) {
                return true;
            }

            int rebootAuForceRestartRegValue = (int)RegistryUtils.GetRegistryValue(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Orchestrator\InstallAtShutdown", null, 1,
                RegistryHive.LocalMachine, RegistryView.Registry64, true);

            // When neither condition holds, the user has accepted, but the restart is still
            // refused and a failure dialog is shown instead.
            if (_battlestarEnvironment.IsAtLeastWindows11 || rebootAuForceRestartRegValue == 1) {
                return true;
            }

            _log.Warn($"registry key for applying pending updates not set to 1");

            await _dialogService.ShowThemedDialogAsync(
                new DialogModel
                {
                    Header = StringResources.RestartFailedErrorTitle,
                    Body = StringResources.RestartFailedErrorText,
                    PrimaryAction = StringResources.GenericYesButtonText,
                }, CancellationToken.None);

            _analysisLoggingTask = assessmentAndLoggingDetails.LogCompatibilityEventAsync(
                _analysisLoggingTask, BattlestarEventCode.STRUCTURED_LOG_COMPATIBILITY_FAILED_REBOOT_REG_SET_POPUP);

            return false;
        }

        /// <summary>
        /// Any exception thrown by the restart callback is caught, logged and reported to the user.
        /// The method itself does not throw for that failure.
        /// </summary>
        private async Task TryRestartAsync(AssessmentAndLoggingDetails assessmentAndLoggingDetails,
            Action<ServiceExitReason> rebootAndRelaunch) {
            try {
                rebootAndRelaunch(ServiceExitReason.ExitAndRestart);
            } catch (Exception e) {
                _log.Warn($"Unable to restart: {e}");
                await _dialogService.ShowThemedDialogAsync(
                    new DialogModel
                    {
                        Header = StringResources.RestartFailedErrorTitle,
                        Body = StringResources.RestartFailedErrorText,
                        PrimaryAction = StringResources.GenericYesButtonText,
                    }, CancellationToken.None);

                _analysisLoggingTask = assessmentAndLoggingDetails.LogCompatibilityEventAsync(
                    _analysisLoggingTask,
                    BattlestarEventCode.STRUCTURED_LOG_COMPATIBILITY_FAILED_REBOOT);
            }
        }

        /// <summary>
        /// A pending update is reported when either registry key exists. Any exception while
        /// checking counts as no pending update.
        /// </summary>
        static bool IsSystemUpdatePending() {
            try {
                // https://learn.microsoft.com/en-us/windows/win32/cbs/checking-for-pending-reboots#register-xrun-commands-to-check-for-pending-reboot-flags
                bool rebootPendingRegKeyExists = RegistryUtils.RegistryKeyExists(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending",
                    RegistryHive.LocalMachine, RegistryView.Registry64);

                // https://learn.microsoft.com/en-us/windows/win32/wua_sdk/pseudo-reboot-required
                bool rebootRequiredRegKeyExists = RegistryUtils.RegistryKeyExists(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired",
                    RegistryHive.LocalMachine, RegistryView.Registry64);

                return rebootPendingRegKeyExists || rebootRequiredRegKeyExists;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Marks Ghaxm as incompatible on the hypervisor controller, then re-runs the full
        /// compatibility check with the GhaxmIncompatible origin. That check commits a new state.
        /// </summary>
        async Task ISystemCompatibilityController.SetGhaxmIncompatibleAsync() {
            _hypervisorController.GhaxmIncompatible = true;
            if (_hypervisorController.GhaxmIncompatible) {
                await ((ISystemCompatibilityController)this).CheckCompatibilityAsync(
                    SystemCompatibilityAnalysisStartOrigin.GhaxmIncompatible);
            }
        }

        string GetLoggingIdPath() {
            return Path.Combine(_battlestarEnvironment.LocalAppDataDir, LoggingIdFileName);
        }

        /// <summary>
        /// Reuses the ID stored in the file when it exists and otherwise creates one. A new ID is a
        /// GUID in "N" format, which is 32 hex digits with no hyphens. Failing to write or read the
        /// file returns null, which turns off logging for the check.
        /// </summary>
        string GetOrCreateCompatibilityCheckLoggingId() {
            string path = GetLoggingIdPath();

            if (!File.Exists(path)) {
                try {
                    string newId = Guid.NewGuid().ToString("N");
                    File.WriteAllText(path, newId);
                    return newId;
                } catch {
                    _log.Warn($"Unable to generate log ID, skipping logging.");
                    return null;
                }
            }

            try {
                // The contents are returned as they are. After a successful check this is the
                // empty text written by LogAnalysisSuccessAsync.
                return File.ReadAllText(path);
            } catch {
                _log.Warn($"Unable to read log ID, skipping logging.");
                return null;
            }
        }

        async Task<RecordDetails> GetRecordDetailsAsync(string compatibilityCheckId,
            SystemCompatibilityAssessment assessment) {
            return new RecordDetails {
                HwDetails = await HardwareDetailsRetriever.GetHardwareDetailsAsync(_hardwareInfoModule, assessment),
                SystemCompatibilityDetails = GetSystemCompatibilityDetails(compatibilityCheckId, assessment)
            };
        }

        /// <summary>
        /// VirtualizationEnabled comes from the absence of BaseReqVirtualizationDisabled among the
        /// fail reasons, not from the system spec flag. Risk levels and BIOS risks without a
        /// mapping become None.
        /// </summary>
        static SystemCompatibilityDetails GetSystemCompatibilityDetails(string compatibilityCheckId,
            SystemCompatibilityAssessment assessment) {
            var systemCompatibilityDetails = new SystemCompatibilityDetails {
                CompatibilityCheckId = compatibilityCheckId,
                VirtualizationEnabled = !assessment.MinReqFailReasons.Contains(
                    MinimumRequirementFailReason.BaseReqVirtualizationDisabled),
                FreeSpaceMb = assessment.SystemSpec.UserAppDataFolderDriveFreeSpaceMb,
                MachineTier = ConvertMachineTier(assessment),
                HypervisorRiskLevel = assessment.VirtualizationAssessment.HyperVEnablingRiskLevel switch {
                    HyperVRiskLevel.Low => HypervisorRiskLevel.Low,
                    HyperVRiskLevel.HighRisk => HypervisorRiskLevel.High,
                    HyperVRiskLevel.Medium => HypervisorRiskLevel.Medium,
                    _ => HypervisorRiskLevel.None
                }
            };
            systemCompatibilityDetails.HypervisorRiskReasons.AddRange(
                assessment.VirtualizationAssessment.HyperVBiosRisks.Select(risk => risk switch {
                    HyperVBiosRisk.SecureBootEnabled => HypervisorRiskReason.SecureBootEnabled,
                    HyperVBiosRisk.VfpmInvalidAllowlist => HypervisorRiskReason.VfpmInvalidAllowlist,
                    _ => HypervisorRiskReason.None
                }));
            // Several fail reasons share a target value, such as BaseReqRam and BaseReqRamSize
            // both becoming BaseReqRamSize. The list can therefore hold duplicates.
            systemCompatibilityDetails.MinRequirementFailureReasons.AddRange(
                assessment.MinReqFailReasons.Select(ConvertMinRequirement));
            return systemCompatibilityDetails;
        }

        static MachineTier ConvertMachineTier(SystemCompatibilityAssessment assessment) {
            return assessment.MachineTier.MachineTier switch {
                Tier.T0 => MachineTier.T0,
                Tier.T1 => MachineTier.T1,
                Tier.T2 => MachineTier.T2,
                Tier.T3 => MachineTier.T3,
                Tier.Unknown => MachineTier.None,
                _ => MachineTier.None
            };
        }

        /// <summary>
        /// Maps each fail reason to its reporting value. Unmapped values become None and are logged
        /// as a warning, so new fail reasons show up in logs rather than failing.
        /// </summary>
        static CompatibilityMinRequirement ConvertMinRequirement(
            MinimumRequirementFailReason minRequirement) {
            CompatibilityMinRequirement result = minRequirement switch {
                MinimumRequirementFailReason.BaseReqStorageType =>
                    CompatibilityMinRequirement.BaseReqStorageType,
                MinimumRequirementFailReason.BaseReqCpuCores =>
                    CompatibilityMinRequirement.BaseReqCpuCores,
                MinimumRequirementFailReason.BaseReqCoreCount =>
                    CompatibilityMinRequirement.BaseReqCpuCores,
                MinimumRequirementFailReason.BaseReqRamSize =>
                    CompatibilityMinRequirement.BaseReqRamSize,
                MinimumRequirementFailReason.RiskAmdInsufficientVideoMemory =>
                    CompatibilityMinRequirement.RiskAmdInsufficientVideoMemory,
                MinimumRequirementFailReason.BaseReqRam => CompatibilityMinRequirement.BaseReqRamSize,
                MinimumRequirementFailReason.BaseReqCpu => CompatibilityMinRequirement.BaseReqCpu,
                MinimumRequirementFailReason.BaseReqOsVersion =>
                    CompatibilityMinRequirement.BaseReqOsVersion,
                MinimumRequirementFailReason.BaseReqStorageSize =>
                    CompatibilityMinRequirement.BaseReqStorageSize,
                MinimumRequirementFailReason.BaseReqGpu => CompatibilityMinRequirement.BaseReqGpu,
                MinimumRequirementFailReason.BaseReqVirtualizationDisabled =>
                    CompatibilityMinRequirement.BaseReqVirtualizationDisabled,
                MinimumRequirementFailReason.FailedDriverCheck =>
                    CompatibilityMinRequirement.OutOfDateDrivers,
                MinimumRequirementFailReason.RiskVirtualizationDeviceGuardFeatureOn =>
                    CompatibilityMinRequirement.RiskVirtualizationDeviceGuardFeatureOn,
                MinimumRequirementFailReason.RiskVirtualizationDeviceGuardPartialSupport =>
                    CompatibilityMinRequirement.RiskVirtualizationDeviceGuardPartialSupport,
                MinimumRequirementFailReason.FailedDisplayCheck =>
                    CompatibilityMinRequirement.DisplayNotFound,
                MinimumRequirementFailReason.BaseReqStoragePerf =>
                    CompatibilityMinRequirement.BaseReqStoragePerf,
                MinimumRequirementFailReason.BaseReqStorageRandomPerf => CompatibilityMinRequirement.BaseReqStorageRandomPerf,
                _ => CompatibilityMinRequirement.None
            };
            if (result == CompatibilityMinRequirement.None) {
                _log.Warn($"Unhandled enum {minRequirement}.");
            }

            return result;
        }

        /// <summary>
        /// Per-check context for structured logging. Each method awaits the previous link before
        /// checking ShouldLog. The chain therefore keeps its order even when an event is skipped.
        /// </summary>
        class AssessmentAndLoggingDetails {
            internal required IRecorderLogger RecorderLoggerRef { get; init; }
            /// <summary>
            /// Null when EnableHypervisorAsync reuses a previous check without building a fresh
            /// assessment.
            /// </summary>
            internal required SystemCompatibilityAssessment? Assessment { get; init; }
            internal required HypervisorInvariants? EnabledHypervisor { get; init; }
            internal required string CompatibilityCheckId { get; init; }
            internal required bool IsLoggingEnabled { get; init; }
            internal required Task<RecordDetails> RecordDetailsTask { get; init; }

            public async Task LogAnalysisStartAsync(Task previousLoggingTask,
                SystemCompatibilityAnalysisStartOrigin origin) {
                await previousLoggingTask;
                if (!ShouldLog) {
                    return;
                }

                // The origin is sent as the event's numeric value. Awaiting RecordDetailsTask
                // means the hardware details have been collected before the first event goes out.
                RecorderLoggerRef.LogInstantEventWithDescriptor(BattlestarEventCode.STRUCTURED_LOG_COMPATIBILITY_CHECK_START, (long)origin, await RecordDetailsTask);
            }

            public async Task LogAnalysisFailureAsync(Task previousLoggingTask,
                SystemIncompatibilityReason incompatibilityReason) {
                await previousLoggingTask;
                if (!ShouldLog) {
                    return;
                }

                // The incompatibility reason is cast to long and sent as the event's numeric
                // value.
                RecorderLoggerRef.LogInstantEventWithDescriptor(
                    BattlestarEventCode.STRUCTURED_LOG_COMPATIBILITY_CHECK_END_FAILURE, (long)incompatibilityReason,
                    await RecordDetailsTask);
            }

            public async Task LogAnalysisSuccessAsync(Task previousLoggingTask, string loggingIdPath) {
                await previousLoggingTask;
                if (!ShouldLog) {
                    return;
                }

                RecorderLoggerRef.LogInstantEvent(
                    BattlestarEventCode.STRUCTURED_LOG_COMPATIBILITY_CHECK_END_SUCCESS,
                    await RecordDetailsTask);
                try {
                    // Emptying the ID file marks the check as complete. The next
                    // GetOrCreateCompatibilityCheckLoggingId reads the empty text, and ShouldLog
                    // is false for later checks while the file remains.
                    File.WriteAllText(loggingIdPath, "");
                } catch {
                    _log.Warn($"Unable to mark log ID as complete");
                }
            }

            public async Task LogCompatibilityEventAsync(Task previousLoggingTask, BattlestarEventCode eventCode) {
                await previousLoggingTask;
                if (!ShouldLog) {
                    return;
                }

                RecorderLoggerRef.LogInstantEvent(
                    eventCode,
                    await RecordDetailsTask);
            }

            /// <summary>
            /// False when logging is off, or when the check ID is null or empty.
            /// </summary>
            private bool ShouldLog => IsLoggingEnabled && !string.IsNullOrEmpty(CompatibilityCheckId);
        }
    }
}
