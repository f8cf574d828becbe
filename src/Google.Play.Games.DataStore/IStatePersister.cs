using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Observables;
using Google.Protobuf;

namespace Google.Play.Games.DataStore
{
    /// <summary>
    /// Keeps a module's state across restarts.
    /// </summary>
    public interface IStatePersister
    {
        /// <summary>
        /// Restores into state what the data store keeps under key, before returning, then
        /// writes each change of state there until ct is cancelled.
        /// </summary>
        Task PersistAsync<T>(IDataStore dataStore, string key, MutableProtoObservable<T> state,
            CancellationToken ct) where T : IMessage<T>;
    }
}
