/*
 * Argument guards that throw on failure; CallerArgumentExpression fills in the caller's argument
 * text, so each message names what failed.
 */
using System;
using System.Runtime.CompilerServices;

namespace Google.Draroro.Utils
{
    /// <summary>
    /// Checks of what a caller hands in.
    /// </summary>
    public static class Require
    {
        public static T NotNull<T>(T value,
            [CallerArgumentExpression(nameof(value))] string name = null) where T : class
        {
            return value ?? throw new ArgumentNullException(name);
        }

        public static void True(bool condition,
            [CallerArgumentExpression(nameof(condition))] string expression = null)
        {
            if (!condition)
            {
                // For example, True(count > 0) failing throws with the message "Required: count >
                // 0".
                throw new ArgumentException($"Required: {expression}");
            }
        }
    }
}
