// Stand-in for the flag server (Phenotype): the flags come from a JSON file (stubs/flags.json
// shows every one), so there is nothing to wait for.
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Google.Draroro.Scoping;
using Google.Play.Games.Service.Phenotype;

namespace Google.Draroro.Stubs
{
    public class PhenotypeModule : IPhenotypeModule, IPhenotypeFlagsController
    {
        private readonly ScopedEntitySource<IPhenotypeFlagsController> _flagsController =
            new ScopedEntitySource<IPhenotypeFlagsController>();

        public PhenotypeModule(string flagsFile)
        {
            Flags = JsonSerializer.Deserialize<PhenotypeFlags>(File.ReadAllText(flagsFile), JsonSerializerOptions.Web);
            _flagsController.TryProvide(this);
        }

        public PhenotypeFlags Flags { get; }

        public Scoped<IPhenotypeFlagsController> FlagsController => _flagsController;

        public Task<bool> BestEffortWaitForInitialSyncAsync(CancellationToken ct) => Task.FromResult(true);
    }
}
