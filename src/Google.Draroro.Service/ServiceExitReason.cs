namespace Google.Draroro.Service
{
    /// <summary>
    /// Why the service exits.
    /// </summary>
    public enum ServiceExitReason
    {
        ExitAndRestart
    }
}
