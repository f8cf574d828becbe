namespace Google.Draroro.Utils.SystemNative
{
    /// <summary>
    /// The kernel32.dll functions the service calls.
    /// </summary>
    public interface IKernel32NativeMethods
    {
        /// <summary>
        /// Milliseconds since the system started.
        /// </summary>
        ulong GetTickCount64();
    }
}
