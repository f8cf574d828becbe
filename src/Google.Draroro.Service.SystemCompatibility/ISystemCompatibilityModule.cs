using Google.Draroro.Scoping;
using Google.Play.Games.HardwareAssessor;
using Google.Play.Games.Observables;

namespace Google.Draroro.Service.SystemCompatibility
{
    /// <summary>
    /// Assesses whether this system can run games, and helps make it able to.
    /// </summary>
    public interface ISystemCompatibilityModule
    {
        enum SystemCompatibilityAnalysisStartOrigin
        {
            Startup,
            GhaxmIncompatible,
            EnableHypervisor
        }

        IStateObservable<SystemCompatibilityResult> ObservableSystemCompatibilityState { get; }

        IAsyncObservable<bool> SystemIsCompatibleState { get; }

        /// <summary>
        /// Active once a check has found the system compatible.
        /// </summary>
        Scope SystemCompatibleScope { get; }

        Tier AssessedMachineTier { get; }

        bool IsLoggingEnabled { get; set; }

        Scoped<ISystemCompatibilityController> GetController();
    }
}
