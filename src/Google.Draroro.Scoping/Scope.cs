namespace Google.Draroro.Scoping
{
    /// <summary>
    /// A span of the service's life that starts once what it depends on is there.
    /// </summary>
    public abstract class Scope
    {
        public abstract bool IsActive { get; }
    }
}
