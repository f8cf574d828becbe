using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Google.Play.Games.Logging;

namespace Google.Play.Games.Observables
{
    /// <summary>
    /// A state that its owner commits and others follow.
    /// </summary>
    public class MutableObservable<T> : IStateObservable<T>
    {
        private static readonly Logger _log = Logger.ForEnclosingType();
        private readonly object _lock = new object();
        private readonly List<Channel<T>> _followers = new List<Channel<T>>();
        private readonly IEqualityComparer<T> _comparer;
        private readonly string _name;
        private T _current;
        private bool _published;

        /// <param name="initialValue">The state before the first commit.</param>
        /// <param name="comparer">Tells a change from a repeat; null for the default.</param>
        /// <param name="name">Logs each commit under this name; null logs nothing.</param>
        /// <param name="publishInitialValue">Whether followers see the initial value, or only
        /// what is committed.</param>
        public MutableObservable(T initialValue, IEqualityComparer<T> comparer, string name,
            bool publishInitialValue)
        {
            _current = initialValue;
            _comparer = comparer ?? EqualityComparer<T>.Default;
            _name = name;
            // When false, followers that start before the first commit wait for it.
            _published = publishInitialValue;
        }

        public IStateObservable<T> AsStateObservable => this;

        public T GetCurrentState()
        {
            lock (_lock)
            {
                return _current;
            }
        }

        /// <param name="value">The new state.</param>
        /// <param name="reason">Why it changed, logged with the name.</param>
        /// <param name="publishIfUnchanged">Whether followers see a value equal to the
        /// current one.</param>
        public void Commit(T value, string reason, bool publishIfUnchanged)
        {
            Channel<T>[] followers;
            lock (_lock)
            {
                // The value is stored even when equal to the current one, so GetCurrentState
                // returns the latest instance whether or not followers are told.
                bool changed = !_comparer.Equals(_current, value);
                _current = value;
                if (!changed && !publishIfUnchanged)
                {
                    return;
                }

                // From now on a new follower first receives the current state.
                _published = true;
                // Copied because with synchronous continuations a follower's code may run inside
                // TryWrite and, the lock being reentrant, add or remove followers.
                followers = _followers.ToArray();

                if (_name != null)
                {
                    _log.Info($"{_name} is now {value} ({reason})");
                }

                // Written under the lock, so that followers see commits in the order they were made.
                foreach (Channel<T> follower in followers)
                {
                    follower.Writer.TryWrite(value);
                }
            }
        }

        public async IAsyncEnumerable<T> AllChangesAsync(
            [EnumeratorCancellation] CancellationToken ct)
        {
            // Synchronous continuations, on no captured context, let a follower see a commit
            // before Commit returns.
            var follower = Channel.CreateUnbounded<T>(
                new UnboundedChannelOptions { SingleReader = true, AllowSynchronousContinuations = true });
            // Writing the current state and joining the list under one lock means no commit is
            // missed or received twice.
            lock (_lock)
            {
                if (_published)
                {
                    follower.Writer.TryWrite(_current);
                }

                _followers.Add(follower);
            }

            try
            {
                await foreach (T value in follower.Reader.ReadAllAsync(ct).ConfigureAwait(false))
                {
                    yield return value;
                }
            }
            finally
            {
                lock (_lock)
                {
                    // Runs when the caller stops enumerating or ct is cancelled, so later commits
                    // stop queuing values here.
                    _followers.Remove(follower);
                }
            }
        }
    }
}
