using System.Threading;
using System.Threading.Tasks;
using Google.Draroro.Scoping;

namespace Google.Play.Games.Service.Phenotype
{
    /// <summary>
    /// The flags the flag server (Phenotype) sets for this machine.
    /// </summary>
    public interface IPhenotypeModule
    {
        Scoped<IPhenotypeFlagsController> FlagsController { get; }

        /// <summary>
        /// Waits for the first sync with the flag server; says whether it happened.
        /// </summary>
        Task<bool> BestEffortWaitForInitialSyncAsync(CancellationToken ct);
    }
}
