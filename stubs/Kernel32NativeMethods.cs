// Stand-in for kernel32.dll: GetTickCount64 from this machine's uptime.
using System;
using Google.Draroro.Utils.SystemNative;

namespace Google.Draroro.Stubs
{
    public class Kernel32NativeMethods : IKernel32NativeMethods
    {
        public ulong GetTickCount64() => (ulong)Environment.TickCount64;
    }
}
