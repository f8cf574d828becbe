using System.Threading;
using System.Threading.Tasks;

namespace Google.Draroro.Scoping
{
    /// <summary>
    /// A part of the service that runs in the stage <typeparamref name="TStage"/>.
    /// </summary>
    public abstract class Module<TStage>
    {
        private readonly CancellationTokenSource _shutdown = new CancellationTokenSource();

        protected CancellationToken ModuleShutdownToken => _shutdown.Token;

        protected ScopedEntitySource<T> CreateScopedEntitySource<T>() => new ScopedEntitySource<T>();

        public WhenActiveScope<T> WhenActive<T>(Scoped<T> scoped)
        {
            async Task<T> ActiveAsync() => await scoped;
            return new WhenActiveScope<T>(ActiveAsync(), ModuleShutdownToken);
        }
    }
}
