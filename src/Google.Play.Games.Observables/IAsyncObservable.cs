using System.Collections.Generic;
using System.Threading;

namespace Google.Play.Games.Observables
{
    /// <summary>
    /// A value whose changes can be followed.
    /// </summary>
    public interface IAsyncObservable<T>
    {
        /// <summary>
        /// The current value, if it was published, then each change, until ct is cancelled.
        /// </summary>
        IAsyncEnumerable<T> AllChangesAsync(CancellationToken ct);
    }
}
