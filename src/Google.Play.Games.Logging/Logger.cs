/*
 * Builds one log line from up to four message parts and writes it to standard error, prefixed with
 * the local time, a one-letter level and the name of the logging type. ForEnclosingType takes that
 * name from the caller's stack frame.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Google.Play.Games.Logging
{
    /// <summary>
    /// Writes one line a message to standard error, named after the type that logs.
    /// </summary>
    public sealed class Logger
    {
        private readonly string _name;

        private Logger(string name)
        {
            _name = name;
        }

        /// <summary>
        /// NoInlining keeps this method in its own frame, so frame 1 is its caller; if it were
        /// inlined, the frame would name the wrong type.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Logger ForEnclosingType()
        {
            // The name is null when the frame has no method or declaring type, which leaves the
            // name empty in each line.
            return new Logger(new StackFrame(1).GetMethod()?.DeclaringType?.Name);
        }

        public void Info(LogMessage a, LogMessage b = default, LogMessage c = default,
            LogMessage d = default) => Write("I", a, b, c, d);

        public void Warn(LogMessage a, LogMessage b = default, LogMessage c = default,
            LogMessage d = default) => Write("W", a, b, c, d);

        public void Error(LogMessage a, LogMessage b = default, LogMessage c = default,
            LogMessage d = default) => Write("E", a, b, c, d);

        public void Fatal(LogMessage a, LogMessage b = default, LogMessage c = default,
            LogMessage d = default) => Write("F", a, b, c, d);

        private void Write(string level, params LogMessage[] parts)
        {
            // A default part has no builder and prints as empty, so it is dropped; parts "a",
            // default, "b" join as "a b" with no double space.
            string text = string.Join(" ", parts.Select(part => part.ToString()).Where(part => part.Length > 0));
            Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {_name}: {text}");
        }
    }
}
