// Stand-in for the telemetry recorder: each event, with its descriptor and details as JSON, and
// the session invariants after each merge are written as a line to a file. Its auth token is
// made when it starts.
using System;
using System.IO;
using Google.Draroro.Scoping;
using Google.Play.Games.Metrics;
using Google.Play.Games.Observables;
using Google.Play.Games.Service.Recorder.API;
using Google.Protobuf;

namespace Google.Draroro.Stubs
{
    public class RecorderModule : IRecorderModule, IRecorderLogger, IRecorderState
    {
        private readonly object _lock = new object();
        private readonly string _logFile;
        private readonly SessionInvariants _sessionInvariants = new SessionInvariants();
        private readonly ScopedEntitySource<IRecorderState> _recorderState = new ScopedEntitySource<IRecorderState>();
        private readonly MutableObservable<string> _authToken;

        public RecorderModule(string logFile)
        {
            _logFile = logFile;
            // The token is a new GUID of 32 hex digits, published at once so each follower gets
            // it; nothing here commits another, where the interface says it changes on sign-in, so
            // tests commit one through a cast.
            _authToken = new MutableObservable<string>(Guid.NewGuid().ToString("N"), null, null, true);
            _recorderState.TryProvide(this);
        }

        public IRecorderLogger GlobalRecorderLogger => this;

        public Scoped<IRecorderState> RecorderState => _recorderState;

        public IAsyncObservable<string> RecorderAuthToken => _authToken;

        public void LogInstantEvent(BattlestarEventCode eventCode, RecordDetails details = null) =>
            Write($"{eventCode} {Format(details)}");

        public void LogInstantEventWithDescriptor(BattlestarEventCode eventCode, long descriptor,
            RecordDetails details = null) =>
            Write($"{eventCode} descriptor={descriptor} {Format(details)}");

        public void MergeSessionInvariants(SessionInvariants invariants)
        {
            lock (_lock)
            {
                _sessionInvariants.MergeFrom(invariants);
                Write($"SESSION_INVARIANTS {JsonFormatter.Default.Format(_sessionInvariants)}");
            }
        }

        private static string Format(RecordDetails details) =>
            details == null ? "{}" : JsonFormatter.Default.Format(details);

        private void Write(string line)
        {
            lock (_lock)
            {
                File.AppendAllText(_logFile, line + Environment.NewLine);
            }
        }
    }
}
