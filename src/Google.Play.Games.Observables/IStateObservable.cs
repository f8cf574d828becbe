namespace Google.Play.Games.Observables
{
    /// <summary>
    /// An observable that always has a current state.
    /// </summary>
    public interface IStateObservable<T> : IAsyncObservable<T>
    {
        T GetCurrentState();
    }
}
