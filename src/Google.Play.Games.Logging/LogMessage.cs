using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace Google.Play.Games.Logging
{
    /// <summary>
    /// A part of a log line, built from an interpolated string. Formats of its own:
    /// <c>{aBool:is|is not}</c> writes the word for the value; <c>{anException:full}</c> writes the
    /// whole exception, where a plain <c>{anException}</c> writes its type and message.
    /// </summary>
    [InterpolatedStringHandler]
    public readonly struct LogMessage
    {
        private readonly StringBuilder _text;

        public LogMessage(int literalLength, int formattedCount)
        {
            _text = new StringBuilder(literalLength);
        }

        public static implicit operator LogMessage(string text)
        {
            var message = new LogMessage(0, 0);
            message.AppendLiteral(text);
            return message;
        }

        public void AppendLiteral(string text) => _text.Append(text);

        public void AppendFormatted<T>(T value) => _text.Append(value switch
        {
            null => "null",
            Exception e => $"{e.GetType().Name}: {e.Message}",
            _ => value.ToString()
        });

        public void AppendFormatted<T>(T value, string format)
        {
            switch (value)
            {
                case bool flag when format.Contains('|'):
                    _text.Append(format.Split('|')[flag ? 0 : 1]);
                    break;
                case Exception e when format == "full":
                    _text.Append(e);
                    break;
                case IFormattable formattable:
                    _text.Append(formattable.ToString(format, CultureInfo.InvariantCulture));
                    break;
                default:
                    AppendFormatted(value);
                    break;
            }
        }

        public override string ToString() => _text?.ToString() ?? "";
    }
}
