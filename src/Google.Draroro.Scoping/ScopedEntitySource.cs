using System.Threading.Tasks;

namespace Google.Draroro.Scoping
{
    /// <summary>
    /// A <see cref="Scoped{T}"/> that becomes active when its owner provides the value.
    /// </summary>
    public class ScopedEntitySource<T> : Scoped<T>
    {
        private readonly TaskCompletionSource<T> _source;

        public ScopedEntitySource() : this(
            new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously))
        {
        }

        private ScopedEntitySource(TaskCompletionSource<T> source) : base(source.Task)
        {
            _source = source;
        }

        /// <summary>
        /// Provides the value; returns false when it was provided before.
        /// </summary>
        public bool TryProvide(T value) => _source.TrySetResult(value);
    }
}
