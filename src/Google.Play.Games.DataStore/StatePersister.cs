/*
 * Ties a proto state to a data store key. It merges any stored bytes into the current state, then
 * writes the full serialized state for each change the observable yields.
 */
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Observables;
using Google.Protobuf;

namespace Google.Play.Games.DataStore
{
    public class StatePersister : IStatePersister
    {
        public async Task PersistAsync<T>(IDataStore dataStore, string key,
            MutableProtoObservable<T> state, CancellationToken ct) where T : IMessage<T>
        {
            byte[] kept = dataStore.Read(key);
            if (kept != null)
            {
                state.Mutate(current =>
                {
                    // Merging rather than replacing keeps any fields that the stored bytes leave
                    // unset.
                    current.MergeFrom(kept);
                    return true;
                });
            }

            await foreach (T changed in state.AllChangesAsync(ct).ConfigureAwait(false))
            {
                dataStore.Write(key, changed.ToByteArray());
            }
        }
    }
}
