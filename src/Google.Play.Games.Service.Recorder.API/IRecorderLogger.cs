using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;

namespace Google.Play.Games.Service.Recorder.API
{
    public interface IRecorderLogger
    {
        /// <summary>
        /// The token the recorder sends its events with; it changes when the user signs in again.
        /// </summary>
        IAsyncObservable<string> RecorderAuthToken { get; }

        void LogInstantEvent(BattlestarEventCode eventCode, RecordDetails details = null);

        void LogInstantEventWithDescriptor(BattlestarEventCode eventCode, long descriptor,
            RecordDetails details = null);
    }
}
