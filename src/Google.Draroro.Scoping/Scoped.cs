using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Google.Draroro.Utils;

namespace Google.Draroro.Scoping
{
    /// <summary>
    /// A value that becomes available once its dependencies are active; await it to get the value.
    /// </summary>
    public class Scoped<T> : Scope
    {
        private readonly Task<T> _value;

        public Scoped(Task<T> value)
        {
            _value = Require.NotNull(value);
        }

        public override bool IsActive => _value.IsCompletedSuccessfully;

        public TaskAwaiter<T> GetAwaiter() => _value.GetAwaiter();
    }
}
