using System.Threading.Tasks;
using Google.Play.Games.HardwareAssessor;
using Google.Play.Games.Metrics;
using SystemIncompatibilityReason = Google.Draroro.Service.SystemCompatibility.SystemIncompatibilityReasonWrapper.Types.SystemIncompatibilityReason;

namespace Google.Draroro.Service.SystemCompatibility
{
    /// <summary>
    /// The outcome of a compatibility check: why the system is incompatible, if it is, and what
    /// to tell the user.
    /// </summary>
    public class SystemCompatibilityResult
    {
        public static readonly SystemCompatibilityResult Success =
            new SystemCompatibilityResult(SystemIncompatibilityReason.None);

        private readonly bool _requestsForceEnableWhpx;

        public SystemCompatibilityResult(SystemIncompatibilityReason reason, string title = null,
            string message = null, SystemCompatibilityAssessment assessment = null,
            string compatibilityCheckId = null, Task<RecordDetails> recordDetailsTask = null,
            bool requestsForceEnableWhpx = false)
        {
            IncompatibilityReason = reason;
            Title = title;
            Message = message;
            Assessment = assessment;
            CompatibilityCheckId = compatibilityCheckId;
            RecordDetailsTask = recordDetailsTask ?? Task.FromResult<RecordDetails>(null);
            _requestsForceEnableWhpx = requestsForceEnableWhpx;
        }

        public SystemIncompatibilityReason IncompatibilityReason { get; }
        public string Title { get; }
        public string Message { get; }
        public SystemCompatibilityAssessment Assessment { get; }
        public string CompatibilityCheckId { get; }
        /// <summary>
        /// The details recorded with the check's events; null details where the result has none.
        /// </summary>
        public Task<RecordDetails> RecordDetailsTask { get; }

        public bool IsSuccessful() => IncompatibilityReason == SystemIncompatibilityReason.None;

        public SystemCompatibilityResult WithAssessment(SystemCompatibilityAssessment assessment) =>
            new SystemCompatibilityResult(IncompatibilityReason, Title, Message, assessment,
                CompatibilityCheckId, RecordDetailsTask, _requestsForceEnableWhpx);

        public bool RequiresRestart() =>
            IncompatibilityReason == SystemIncompatibilityReason.HypervisorRequiresRestart;

        /// <summary>
        /// Whether turning on a hypervisor would make the system compatible; a result with a message
        /// for the user is a final answer.
        /// </summary>
        public bool RequestsEnableHypervisor() =>
            Message == null &&
            (IncompatibilityReason == SystemIncompatibilityReason.HypervisorUnavailable ||
                IncompatibilityReason == SystemIncompatibilityReason.VirtualizationHighRisk);

        /// <summary>
        /// Whether virtualization is off but can be turned on in the BIOS.
        /// </summary>
        public bool RequestsEnableVirtualization() =>
            Assessment?.VirtualizationAssessment.VirtualizationState == VirtualizationRiskLevel.High;

        public bool HasVirtualizationEnabled() =>
            Assessment?.VirtualizationAssessment.VirtualizationState == VirtualizationRiskLevel.Low;

        public bool IsHyperVEnablingRisky() =>
            Assessment?.VirtualizationAssessment.HyperVEnablingRiskLevel == HyperVRiskLevel.HighRisk;

        public bool RequestsForceEnableWhpx() => _requestsForceEnableWhpx;

        /// <summary>
        /// Whether WHPX, forced on, now needs a restart.
        /// </summary>
        public bool RequestsRestart() => _requestsForceEnableWhpx;
    }
}
