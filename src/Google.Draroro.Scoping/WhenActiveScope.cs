using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Draroro.Utils;

namespace Google.Draroro.Scoping
{
    /// <summary>
    /// Work that waits for a <see cref="Scoped{T}"/> to become active.
    /// </summary>
    public class WhenActiveScope<T>
    {
        private readonly Task<T> _active;
        private readonly CancellationToken _shutdownToken;

        public WhenActiveScope(Task<T> active, CancellationToken shutdownToken)
        {
            _active = Require.NotNull(active);
            _shutdownToken = shutdownToken;
        }

        /// <summary>
        /// Runs step on the value once active; what follows waits for the step too.
        /// </summary>
        public WhenActiveScope<T> After(Func<T, CancellationToken, Task> step)
        {
            async Task<T> RunStepAsync()
            {
                T value = await _active;
                await step(value, _shutdownToken);
                return value;
            }

            return new WhenActiveScope<T>(RunStepAsync(), _shutdownToken);
        }

        /// <summary>
        /// A scoped value that becomes active with this one.
        /// </summary>
        public Scoped<U> JustProvide<U>(U value)
        {
            async Task<U> ProvideAsync()
            {
                await _active;
                return value;
            }

            return new Scoped<U>(ProvideAsync());
        }

        public async Task BlockingCall(Action<T> action) => action(await _active);

        public async Task<R> BlockingReturn<R>(Func<T, R> function) => function(await _active);
    }
}
