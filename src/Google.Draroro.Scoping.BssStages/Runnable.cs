namespace Google.Draroro.Scoping.BssStages
{
    /// <summary>
    /// The stage of the service in which its modules run.
    /// </summary>
    public sealed class Runnable
    {
        private Runnable()
        {
        }
    }
}
