/*
 * Gives the recorder's global event logger, and its session state through a scope.
 */
using Google.Draroro.Scoping;

namespace Google.Play.Games.Service.Recorder.API
{
    /// <summary>
    /// The telemetry recorder.
    /// </summary>
    public interface IRecorderModule
    {
        IRecorderLogger GlobalRecorderLogger { get; }

        Scoped<IRecorderState> RecorderState { get; }
    }
}
