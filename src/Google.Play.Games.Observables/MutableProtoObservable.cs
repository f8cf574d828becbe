using System;
using Google.Protobuf;

namespace Google.Play.Games.Observables
{
    /// <summary>
    /// A protocol buffer message that its owner changes in place and others follow.
    /// </summary>
    public class MutableProtoObservable<T> : MutableObservable<T> where T : IMessage<T>
    {
        private readonly object _mutateLock = new object();

        public MutableProtoObservable(T initialValue) : base(initialValue, null, null, true)
        {
        }

        /// <summary>
        /// Applies change to a copy of the state and keeps the copy when change returns true.
        /// </summary>
        public bool Mutate(Func<T, bool> change)
        {
            lock (_mutateLock)
            {
                T copy = GetCurrentState().Clone();
                if (!change(copy))
                {
                    return false;
                }

                Commit(copy, null, false);
                return true;
            }
        }
    }
}
