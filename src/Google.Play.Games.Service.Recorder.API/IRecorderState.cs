using Google.Play.Games.Metrics;

namespace Google.Play.Games.Service.Recorder.API
{
    /// <summary>
    /// What the recorder knows of this session.
    /// </summary>
    public interface IRecorderState
    {
        /// <summary>
        /// Merges invariants into those of the session, sent with each later event.
        /// </summary>
        void MergeSessionInvariants(SessionInvariants invariants);
    }
}
